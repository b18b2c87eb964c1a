namespace XRemote.Windows.Interop;

/// <summary>
/// Where a feature lives in the control's type library. Member may list alternatives as "A/B".
/// </summary>
public sealed record ActiveXInventoryEntry(string Interface, string Member, ActiveXMemberDisposition Disposition);

/// <summary>
/// The interface and member each feature is written through, as ActiveXConnectionOptionMapper and
/// the host adapter use them; the runtime audit checks that each is present.
/// </summary>
public static class ActiveXCapabilityInventory
{
    /// <summary>
    /// Keys are features, so one interface can appear under several of them, and a slash joins
    /// members used together. Camera redirection and dynamic resolution are RuntimeProbe, meaning
    /// they are checked at run time. Session shadowing is Delegated because the control has no
    /// shadow API, so WindowsShadowLauncher hands it to mstsc.exe instead. Changing an interface or
    /// member name here changes what the runtime audit looks for.
    /// </summary>
    public static IReadOnlyDictionary<RdpFeature, ActiveXInventoryEntry> Features { get; } = new Dictionary<RdpFeature, ActiveXInventoryEntry>
    {
        [RdpFeature.NetworkLevelAuthentication] = new("IMsRdpClientAdvancedSettings5", "EnableCredSspSupport", ActiveXMemberDisposition.Implemented),
        [RdpFeature.Gateway] = new("IMsRdpClientTransportSettings", "GatewayHostname/GatewayUsageMethod", ActiveXMemberDisposition.Implemented),
        [RdpFeature.GatewayCredentialPolicy] = new("IMsRdpClientTransportSettings2", "GatewayCredsSource", ActiveXMemberDisposition.Implemented),
        [RdpFeature.ClipboardRedirection] = new("IMsRdpClientAdvancedSettings", "RedirectClipboard", ActiveXMemberDisposition.Implemented),
        [RdpFeature.DriveRedirection] = new("IMsRdpDriveCollection", "RescanDrives/DriveByIndex", ActiveXMemberDisposition.Implemented),
        [RdpFeature.PrinterRedirection] = new("IMsRdpClientAdvancedSettings", "RedirectPrinters", ActiveXMemberDisposition.Implemented),
        [RdpFeature.SmartCardRedirection] = new("IMsRdpClientAdvancedSettings", "RedirectSmartCards", ActiveXMemberDisposition.Implemented),
        [RdpFeature.ComPortRedirection] = new("IMsRdpClientAdvancedSettings", "RedirectPorts", ActiveXMemberDisposition.Implemented),
        [RdpFeature.PlugAndPlayRedirection] = new("IMsRdpDeviceCollection", "RescanDevices/DeviceByIndex", ActiveXMemberDisposition.Implemented),
        [RdpFeature.AudioPlayback] = new("IMsRdpClientSecuredSettings", "AudioRedirectionMode", ActiveXMemberDisposition.Implemented),
        [RdpFeature.AudioCapture] = new("IMsRdpClientAdvancedSettings8", "AudioCaptureRedirectionMode", ActiveXMemberDisposition.Implemented),
        [RdpFeature.CameraRedirection] = new("IMsRdpClientNonScriptable7", "CameraRedirConfigCollection", ActiveXMemberDisposition.RuntimeProbe),
        [RdpFeature.DynamicResolution] = new("IMsRdpClient9", "SyncSessionDisplaySettings", ActiveXMemberDisposition.RuntimeProbe),
        [RdpFeature.MultiMonitor] = new("IMsRdpClientNonScriptable5", "UseMultimon", ActiveXMemberDisposition.Implemented),
        [RdpFeature.FullScreen] = new("IMsRdpClient", "FullScreen", ActiveXMemberDisposition.Implemented),
        [RdpFeature.RemoteApp] = new("ITSRemoteProgram", "RemoteProgramMode/ServerStartProgram", ActiveXMemberDisposition.Implemented),
        [RdpFeature.StaticVirtualChannels] = new("IMsTscAx", "CreateVirtualChannels/SendOnVirtualChannel", ActiveXMemberDisposition.Implemented),
        [RdpFeature.SessionProgram] = new("IMsTscSecuredSettings", "StartProgram/WorkDir", ActiveXMemberDisposition.Implemented),
        [RdpFeature.AdministrativeSession] = new("IMsRdpClientAdvancedSettings", "ConnectToAdministerServer", ActiveXMemberDisposition.Implemented),
        [RdpFeature.PublicMode] = new("IMsRdpClientAdvancedSettings6", "PublicMode", ActiveXMemberDisposition.Implemented),
        [RdpFeature.AutoReconnect] = new("IMsRdpClientAdvancedSettings", "EnableAutoReconnect", ActiveXMemberDisposition.Implemented),
        [RdpFeature.ExperienceSettings] = new("IMsRdpClientAdvancedSettings", "PerformanceFlags", ActiveXMemberDisposition.Implemented),
        [RdpFeature.ConnectionBar] = new("IMsRdpClientAdvancedSettings", "DisplayConnectionBar/PinConnectionBar", ActiveXMemberDisposition.Implemented),
        [RdpFeature.SessionShadowDelegation] = new("IMsRdpClient", "Server", ActiveXMemberDisposition.Delegated),
    };
}
