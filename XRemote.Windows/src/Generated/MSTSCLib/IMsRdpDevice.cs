/*
 * IUnknown-based embedded COM interface for one redirectable device: a read-only instance
 * identifier marshaled as a BSTR, and a readable and writable flag that turns its redirection on
 * or off.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("60C3B9C8-9E92-4F5E-A3E7-604A912093EA")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[TypeIdentifier]
public interface IMsRdpDevice
{
	[DispId(222)]
	string DeviceInstanceId
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.BStr)]
		get;
	}

	[DispId(223)]
	bool RedirectionState
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
		[MethodImpl(MethodImplOptions.InternalCall)]
		[param: In]
		set;
	}
}
