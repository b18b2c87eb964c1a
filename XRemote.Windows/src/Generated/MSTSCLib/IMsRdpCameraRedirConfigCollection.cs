using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("AE45252B-AAAB-4504-B681-649D6073A37A")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[TypeIdentifier]
public interface IMsRdpCameraRedirConfigCollection
{
	/// <summary>
	/// Calls bind by vtable order; only the members xRemote calls are declared.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	void Rescan();

	uint Count
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
	}

	[IndexerName("ByIndex")]
	IMsRdpCameraRedirConfig this[[In] uint index]
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	/// <summary>
	/// Parameterised properties keep their get_ names, as the type library imports them.
	/// </summary>
	[MethodImpl(MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Interface)]
	IMsRdpCameraRedirConfig get_BySymbolicLink([In][MarshalAs(UnmanagedType.BStr)] string symbolicLink);

	[MethodImpl(MethodImplOptions.InternalCall)]
	[return: MarshalAs(UnmanagedType.Interface)]
	IMsRdpCameraRedirConfig get_ByInstanceId([In][MarshalAs(UnmanagedType.BStr)] string instanceId);

	[MethodImpl(MethodImplOptions.InternalCall)]
	void AddConfig([In][MarshalAs(UnmanagedType.BStr)] string symbolicLink, [In] bool redirected);

	bool RedirectByDefault
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[param: In]
		set;
	}

	bool EncodeVideo
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[param: In]
		set;
	}

	CameraRedirEncodingQuality EncodingQuality
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[param: In]
		set;
	}
}
