/*
 * IUnknown-based embedded COM interface for a device collection: DeviceCount gives the number of
 * entries, the indexer reads one device by unsigned position, and RescanDevices refreshes the set.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace XRemote.Generated.MSTSCLib;

[ComImport]
[Guid("56540617-D281-488C-8738-6A8FDF64A118")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[TypeIdentifier]
public interface IMsRdpDeviceCollection
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	void RescanDevices([In] bool vboolDynRedir);

	/// <summary>
	/// IndexerName makes COM and other languages see this indexer as DeviceByIndex instead of the
	/// default Item.
	/// </summary>
	[IndexerName("DeviceByIndex")]
	[DispId(228)]
	IMsRdpDevice this[[In] uint index]
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		get;
	}

	[DispId(225)]
	uint DeviceCount
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
	}
}
