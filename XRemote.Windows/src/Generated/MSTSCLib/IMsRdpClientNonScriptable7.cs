/*
 * IUnknown-based embedded COM interface that extends IMsRdpClientNonScriptable6 with one read-only
 * property returning the camera redirection configuration collection as a COM interface pointer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("71B4A60A-FE21-46D8-A39B-8E32BA0C5ECC")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[TypeIdentifier]
public interface IMsRdpClientNonScriptable7 : IMsRdpClientNonScriptable6
{
	[DispId(44)]
	IMsRdpCameraRedirConfigCollection CameraRedirConfigCollection
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}
}
