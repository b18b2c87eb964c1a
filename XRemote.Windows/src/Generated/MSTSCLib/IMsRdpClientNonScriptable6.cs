using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("05293249-B28B-4BD8-BE64-1B2F496B910E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[TypeIdentifier]
public interface IMsRdpClientNonScriptable6
{
}
