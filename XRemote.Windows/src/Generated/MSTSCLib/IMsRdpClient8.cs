using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("4247E044-9271-43A9-BC49-E2AD9E855D62")]
[TypeIdentifier]
public interface IMsRdpClient8
{
}
