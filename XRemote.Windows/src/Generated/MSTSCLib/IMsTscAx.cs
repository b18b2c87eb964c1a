using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("8C11EFAE-92C3-11D1-BC1E-00C04FA31489")]
[TypeIdentifier]
public interface IMsTscAx
{
}
