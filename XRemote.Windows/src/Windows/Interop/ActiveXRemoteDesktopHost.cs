/*
 * COM declarations used to push settings into the RDP control: named properties read and written
 * as VARIANTs, and boolean setters on a second interface. An enum grades how each control member
 * is handled.
 */
using System.Runtime.InteropServices;

namespace XRemote.Windows.Interop;

public enum ActiveXMemberDisposition
{
    Implemented,
    RuntimeProbe,
    UnsupportedByPlatform,
    Delegated
}

[ComImport]
[Guid("302D8188-0052-4807-806A-362B628F9AC5")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMsRdpExtendedSettings
{
    /// <summary>
    /// With InterfaceIsIUnknown the declaration order sets the vtable slots, so put_Property must
    /// stay before get_Property.
    /// </summary>
    void put_Property([MarshalAs(UnmanagedType.BStr)] string propertyName, [In] ref object value);

    [return: MarshalAs(UnmanagedType.Struct)]
    object get_Property([MarshalAs(UnmanagedType.BStr)] string propertyName);
}

/// <summary>
/// Only the boolean setters the adapter calls are declared, as put methods in the style above.
/// </summary>
[ComImport]
[Guid("4F6996D5-D7B1-412C-B0FF-063718566907")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMsRdpClientNonScriptable5
{
    /// <summary>
    /// VariantBool marshals each flag as VARIANT_BOOL.
    /// </summary>
    void put_UseMultimon([MarshalAs(UnmanagedType.VariantBool)] bool value);

    void put_DisableConnectionBar([MarshalAs(UnmanagedType.VariantBool)] bool value);

    void put_PromptForCredentials([MarshalAs(UnmanagedType.VariantBool)] bool value);

    void put_AllowPromptingForCredentials([MarshalAs(UnmanagedType.VariantBool)] bool value);
}
