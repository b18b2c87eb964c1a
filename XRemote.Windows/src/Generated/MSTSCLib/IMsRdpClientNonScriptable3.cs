using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("B3378D90-0728-45C7-8ED7-B6159FB92219")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[TypeIdentifier]
public interface IMsRdpClientNonScriptable3
{
	/// <summary>
	/// Only the members xRemote calls are declared; they bind through vtable order.
	/// </summary>
	bool RedirectDynamicDrives
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[param: In]
		set;
	}

	bool RedirectDynamicDevices
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[param: In]
		set;
	}

	IMsRdpDriveCollection DriveCollection
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	IMsRdpDeviceCollection DeviceCollection
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}
}
