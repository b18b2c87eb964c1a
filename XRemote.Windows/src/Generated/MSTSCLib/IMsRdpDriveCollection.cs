/*
 * COM interop view of the RDP control's drive collection. RescanDrives refreshes the list, the
 * DriveByIndex indexer returns one IMsRdpDrive by unsigned position, and DriveCount gives how many
 * there are, so callers loop the index from 0 up to DriveCount minus 1.
 */
namespace XRemote.Generated.MSTSCLib;

/// <summary>
/// TypeIdentifier marks this as an embedded interop type, which the runtime matches to other copies
/// by its Guid rather than by assembly.
/// </summary>
[global::System.Runtime.InteropServices.ComImport]
[global::System.Runtime.InteropServices.Guid("7FF17599-DA2C-4677-AD35-F60C04FE1585")]
[global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
[global::System.Runtime.InteropServices.TypeIdentifier]
public interface IMsRdpDriveCollection
{
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
    void RescanDrives(bool vboolDynRedir);

    [global::System.Runtime.CompilerServices.IndexerName("DriveByIndex")]
    [global::System.Runtime.InteropServices.DispId(231)]
    IMsRdpDrive this[[global::System.Runtime.InteropServices.In] uint index]
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.Interface)]
        get;
    }

    [global::System.Runtime.InteropServices.DispId(233)]
    uint DriveCount
    {
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        get;
    }
}
