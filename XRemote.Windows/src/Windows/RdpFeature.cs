/*
 * Names the RDP features the program reasons about and grades support for each as unsupported,
 * supported, or only knowable by a runtime probe.
 */
namespace XRemote.Windows;

public enum RdpFeature
{
    /// <summary>
    /// NetworkLevelAuthentication is 0 and so is the default RdpFeature.
    /// </summary>
    NetworkLevelAuthentication,
    CredSsp,
    Gateway,
    ClipboardRedirection,
    DriveRedirection,
    PrinterRedirection,
    SmartCardRedirection,
    AudioPlayback,
    AudioCapture,
    CameraRedirection,
    DynamicResolution,
    MultiMonitor,
    SpanMonitors,
    SingleMonitorInWindowedMode,
    MaximizeToCurrentDisplays,
    FullScreen,
    RemoteApp,
    RemoteCredentialGuard,
    RestrictedAdmin,
    UsbRedirection,
    SelectedMonitors,
    LocationRedirection,
    PlugAndPlayRedirection,
    WebAuthnRedirection,
    ComPortRedirection,
    StaticVirtualChannels,
    SessionProgram,
    AdministrativeSession,
    PublicMode,
    AutoReconnect,
    ConnectionSharing,
    ExperienceSettings,
    GatewayCredentialPolicy,
    RemoteAppMetadata,
    MonitorEnumeration,
    SessionShadowDelegation,
    ConnectionBar,
    RemoteSecureAttentionReplacement,
    NativeSecureAttentionForwarding
}

public enum RdpFeatureSupport
{
    /// <summary>
    /// Unsupported is 0, so an unset or default RdpFeatureSupport reads as unsupported.
    /// </summary>
    Unsupported,
    Supported,
    RequiresRuntimeProbe
}
