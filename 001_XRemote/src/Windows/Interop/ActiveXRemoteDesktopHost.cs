using System.Runtime.InteropServices;

namespace XRemote.Windows.Interop;

public enum ActiveXMemberDisposition
{
    Implemented,
    RuntimeProbe,
    UnsupportedByPlatform,
    Delegated
}

/// <summary>
/// Declared as IUnknown with get and put methods in vtable order; reordering them breaks the call
/// layout.
/// </summary>
[ComImport]
[Guid("302D8188-0052-4807-806A-362B628F9AC5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMsRdpExtendedSettings
{
    /// <summary>
    /// The value is passed by reference as a VARIANT, so only types the control accepts will be
    /// taken.
    /// </summary>
    void put_Property([MarshalAs(UnmanagedType.BStr)] string propertyName, [In] ref object value);

    [return: MarshalAs(UnmanagedType.Struct)]
    object get_Property([MarshalAs(UnmanagedType.BStr)] string propertyName);
}
