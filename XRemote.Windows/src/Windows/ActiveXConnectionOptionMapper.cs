/*
 * Turns an endpoint, a user-name hint and ConnectionOptions into a flat list of ActiveX property
 * assignments plus a list of settings that were requested but not applied. Map first rejects bad
 * input through Validate. It then emits a fixed block of assignments, and appends conditional ones
 * whose inclusion depends on both the requested option and the WindowsRdpCapabilities level for
 * the matching feature. The helpers AddOptional, AddRuntimeProbedExtended, AddExplicitUnsupported
 * and AddUnsupportedValue write into the same two collections that Map owns. For each feature they
 * decide whether a request becomes an assignment, an unsupported entry, or nothing. The class
 * holds no instance state; the only shared data is the static HandledOptionPaths set, which every
 * result receives.
 */
using XRemote.Abstractions;

namespace XRemote.Windows;

/// <summary>
/// Maps portable options to MsTscAx ActiveX property assignments.
/// </summary>
public sealed class ActiveXConnectionOptionMapper
{
    /// <summary>
    /// Ordinal, and therefore case-sensitive, set of "Section.Property" paths built with nameof, so
    /// renaming an option property renames its path here as well. The unsupported entries in Map
    /// build their paths the same way (nameof(options.Session) yields "Session"), so both use one
    /// format. The same instance is passed into every ActiveXMappingResult, whichever options a
    /// call actually set.
    /// </summary>
    public static IReadOnlySet<string> HandledOptionPaths { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.Width),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.Height),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.ColorDepth),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.FullScreen),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.UseAllMonitors),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.SpanMonitors),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.SelectedMonitors),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.SingleMonitorInWindowedMode),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.MaximizeToCurrentDisplays),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.KeyboardHook),
        nameof(ConnectionOptions.Display) + "." + nameof(DisplayOptions.DynamicResolution),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.Clipboard),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.AudioPlayback),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.AudioCapture),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.AudioPlaybackMode),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.AudioCaptureMode),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.LegacyAudioPlayback),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.LegacyAudioCapture),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.Printers),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.SmartCards),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.Drives),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.RedirectDynamicDrives),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.SelectedDrives),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.ComPorts),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.Location),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.SupportedPlugAndPlayDevices),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.RedirectDynamicDevices),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.SelectedDevices),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.Cameras),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.EncodeRedirectedVideo),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.VideoCaptureEncodingQuality),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.UsbDevices),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.WebAuthn),
        nameof(ConnectionOptions.Redirection) + "." + nameof(RedirectionOptions.VirtualChannels),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.ConnectionType),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.DetectBandwidthAutomatically),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.Compression),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.DesktopWallpaper),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.FontSmoothing),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.DesktopComposition),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.ShowWindowContentsWhileDragging),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.MenuAnimations),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.VisualStyles),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.CursorSettings),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.PersistentBitmapCache),
        nameof(ConnectionOptions.Experience) + "." + nameof(ExperienceOptions.EfficientVideoPlayback),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.AdministrativeSession),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.PublicMode),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.DisableConnectionSharing),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.AutoReconnect),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.StartProgram),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.WorkingDirectory),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.ShowConnectionBar),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.PinConnectionBar),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.ShowConnectionBarMinimizeButton),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.ShowConnectionBarRestoreButton),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.ShowConnectionBarPinButton),
        nameof(ConnectionOptions.Session) + "." + nameof(SessionOptions.EnableWindowsKey),
        nameof(ConnectionOptions.Gateway) + "." + nameof(GatewayOptions.Endpoint),
        nameof(ConnectionOptions.Gateway) + "." + nameof(GatewayOptions.AutoDetect),
        nameof(ConnectionOptions.Gateway) + "." + nameof(GatewayOptions.UserNameHint),
        nameof(ConnectionOptions.Gateway) + "." + nameof(GatewayOptions.CredentialReference),
        nameof(ConnectionOptions.Gateway) + "." + nameof(GatewayOptions.BypassForLocalAddresses),
        nameof(ConnectionOptions.Gateway) + "." + nameof(GatewayOptions.AuthenticationMethod),
        nameof(ConnectionOptions.Gateway) + "." + nameof(GatewayOptions.CredentialSource),
        nameof(ConnectionOptions.Gateway) + "." + nameof(GatewayOptions.PromptCredentialOnce),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.Domain),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.EnableRdsAadAuthentication),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.KdcProxyName),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.RequireNetworkLevelAuthentication),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.EnableRemoteCredentialGuard),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.EnableRestrictedAdmin),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.PromptForCredentials),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.AutoLogonWithoutNla),
        nameof(ConnectionOptions.Security) + "." + nameof(SecurityOptions.ServerAuthenticationFailure),
        nameof(ConnectionOptions.RemoteApplication) + "." + nameof(RemoteApplicationOptions.Program),
        nameof(ConnectionOptions.RemoteApplication) + "." + nameof(RemoteApplicationOptions.Name),
        nameof(ConnectionOptions.RemoteApplication) + "." + nameof(RemoteApplicationOptions.Icon),
        nameof(ConnectionOptions.RemoteApplication) + "." + nameof(RemoteApplicationOptions.File),
        nameof(ConnectionOptions.RemoteApplication) + "." + nameof(RemoteApplicationOptions.Guid),
        nameof(ConnectionOptions.RemoteApplication) + "." + nameof(RemoteApplicationOptions.CommandLine),
        nameof(ConnectionOptions.RemoteApplication) + "." + nameof(RemoteApplicationOptions.CommandLineSetting),
    };

    /// <summary>
    /// Produces the assignments and unsupported entries for one connection. A null endpoint,
    /// options or capabilities throws ArgumentNullException. Invalid values throw from Validate
    /// before any list is built, so a result exists only for input that passed every check. A null
    /// or blank userNameHint is accepted and simply yields no UserName assignment.
    /// </summary>
    public ActiveXMappingResult Map(
        RdpEndpoint endpoint,
        string userNameHint,
        ConnectionOptions options,
        WindowsRdpCapabilities capabilities,
        bool storedCredentialSupplied = false)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(capabilities);
        // Validation runs before anything is built, so the enum casts below only see defined
        // values and the display sizes are already in range.
        Validate(endpoint, options);

        // This block is emitted on every call, in this order. RedirectDrives and RedirectDevices
        // are always false here; drive and device selections go through the collection assignments
        // further down when the capability allows. KeyboardHookMode falls back to Local whenever
        // EnableWindowsKey is off, whatever Display.KeyboardHook holds. BitmapPersistence is 0 in
        // public mode, and otherwise 1 only when PersistentBitmapCache equals true.
        // PerformanceFlags is computed by the helper of that name.
        var assignments = new List<ActiveXPropertyAssignment>
        {
            new("IMsRdpClient", "Server", endpoint.Host),
            new("IMsRdpClient", "DesktopWidth", options.Display.Width),
            new("IMsRdpClient", "DesktopHeight", options.Display.Height),
            new("IMsRdpClient", "ColorDepth", options.Display.ColorDepth),
            new("IMsRdpClientAdvancedSettings", "RDPPort", endpoint.Port),
            new("IMsRdpClientAdvancedSettings", "EnableCredSspSupport", options.Security.RequireNetworkLevelAuthentication),
            new("IMsRdpClientAdvancedSettings", "AuthenticationLevel", (uint)options.Security.ServerAuthenticationFailure),
            // Keep portable full-screen false and let the container window own the transition.
            new("IMsRdpClient", "FullScreen", false),
            new("IMsRdpClientAdvancedSettings", "ContainerHandledFullScreen", true),
            new("IMsRdpClientSecuredSettings", "AudioRedirectionMode", (int)options.Redirection.AudioPlaybackMode),
            new("IMsRdpClientAdvancedSettings", "RedirectClipboard", options.Redirection.Clipboard),
            new("IMsRdpClientAdvancedSettings", "RedirectDrives", false),
            new("IMsRdpClientAdvancedSettings", "RedirectPrinters", options.Redirection.Printers),
            new("IMsRdpClientAdvancedSettings", "RedirectSmartCards", options.Redirection.SmartCards),
            new("IMsRdpClientSecuredSettings", "KeyboardHookMode",
                options.Session.EnableWindowsKey
                    ? (int)options.Display.KeyboardHook
                    : (int)KeyboardHookMode.Local),
            new("IMsRdpClientAdvancedSettings", "Compress", options.Experience.Compression ? 1 : 0),
            new("IMsRdpClientAdvancedSettings", "BandwidthDetection", options.Experience.DetectBandwidthAutomatically),
            new("IMsRdpClientAdvancedSettings", "NetworkConnectionType", (uint)options.Experience.ConnectionType),
            new("IMsRdpClientAdvancedSettings", "PerformanceFlags", PerformanceFlags(options.Experience)),
            new("IMsRdpClientAdvancedSettings", "VideoPlaybackMode", (uint)(options.Experience.EfficientVideoPlayback ? 1 : 0)),
            new(
                "IMsRdpClientAdvancedSettings",
                "BitmapPersistence",
                options.Session.PublicMode ? 0
                : options.Experience.PersistentBitmapCache == true ? 1 : 0),
            new("IMsRdpClientAdvancedSettings", "ConnectToAdministerServer", options.Session.AdministrativeSession),
            new("IMsRdpClientAdvancedSettings", "PublicMode", options.Session.PublicMode),
            new("IMsRdpClientAdvancedSettings", "EnableAutoReconnect", options.Session.AutoReconnect),
            new("IMsRdpClientAdvancedSettings", "RedirectPorts", options.Redirection.ComPorts),
            new("IMsRdpClientAdvancedSettings", "RedirectDevices", false),
            new("IMsRdpClientAdvancedSettings", "DisplayConnectionBar", options.Session.ShowConnectionBar),
            new("IMsRdpClientAdvancedSettings", "PinConnectionBar", options.Session.PinConnectionBar),
            new("IMsRdpClientAdvancedSettings", "ConnectionBarShowMinimizeButton", options.Session.ShowConnectionBarMinimizeButton),
            new("IMsRdpClientAdvancedSettings", "ConnectionBarShowRestoreButton", options.Session.ShowConnectionBarRestoreButton),
            new("IMsRdpClientAdvancedSettings", "ConnectionBarShowPinButton", options.Session.ShowConnectionBarPinButton),
            new("IMsRdpClientAdvancedSettings", "EnableWindowsKey", options.Session.EnableWindowsKey),
        };
        // Requested-but-not-applied settings; the steps below can each append to it, and one
        // option can yield more than one entry.
        var unsupported = new List<UnsupportedRdpSetting>();

        // AddOptional with a null assignment can never produce an assignment. A true
        // DisableConnectionSharing therefore always records an unsupported entry, even at
        // Supported, and false adds nothing.
        AddOptional(options.Session.DisableConnectionSharing, RdpFeature.ConnectionSharing, null, capabilities, assignments, unsupported, nameof(options.Session) + "." + nameof(options.Session.DisableConnectionSharing));
        // Any of the three drive options triggers this block, and all three values travel together
        // in one DriveRedirectionSelection. When DriveRedirection is not Supported, the single
        // unsupported entry is filed under the SelectedDrives path, whichever of the three was
        // set.
        if (options.Redirection.Drives || options.Redirection.RedirectDynamicDrives || options.Redirection.SelectedDrives.Count > 0)
        {
            AddOptional(true, RdpFeature.DriveRedirection,
                new ActiveXPropertyAssignment("IMsRdpDriveCollection", "Selection", new DriveRedirectionSelection(
                    options.Redirection.Drives,
                    options.Redirection.RedirectDynamicDrives,
                    options.Redirection.SelectedDrives)), capabilities, assignments, unsupported, nameof(options.Redirection) + "." + nameof(options.Redirection.SelectedDrives));
        }
        // Same pattern as drives: the three device options are bundled into one
        // DeviceRedirectionSelection. Any non-Supported level produces one entry under the
        // SelectedDevices path.
        if (options.Redirection.SupportedPlugAndPlayDevices || options.Redirection.RedirectDynamicDevices || options.Redirection.SelectedDevices.Count > 0)
        {
            AddOptional(true, RdpFeature.PlugAndPlayRedirection,
                new ActiveXPropertyAssignment("IMsRdpDeviceCollection", "Selection", new DeviceRedirectionSelection(
                    options.Redirection.SupportedPlugAndPlayDevices,
                    options.Redirection.RedirectDynamicDevices,
                    options.Redirection.SelectedDevices)), capabilities, assignments, unsupported, nameof(options.Redirection) + "." + nameof(options.Redirection.SelectedDevices));
        }
        // Validate limits names to ASCII letters, so no name contains a comma and the joined
        // string splits back into the same names. For example, ["ABC","DEF"] becomes "ABC,DEF".
        if (options.Redirection.VirtualChannels.Count > 0)
        {
            AddOptional(true, RdpFeature.StaticVirtualChannels,
                new ActiveXPropertyAssignment("IMsTscAxMethod", "CreateVirtualChannels", string.Join(',', options.Redirection.VirtualChannels)), capabilities, assignments, unsupported, nameof(options.Redirection) + "." + nameof(options.Redirection.VirtualChannels));
        }
        // Blank hints are skipped instead of assigning an empty UserName.
        if (!string.IsNullOrWhiteSpace(userNameHint)) assignments.Add(new("IMsRdpClient", "UserName", userNameHint));
        // Both prompting properties are set together. Turning the option off adds neither property
        // rather than assigning false.
        if (options.Security.PromptForCredentials)
        {
            assignments.Add(new("IMsRdpClientNonScriptable", "PromptForCredentials", true));
            assignments.Add(new("IMsRdpClientNonScriptable", "AllowPromptingForCredentials", true));
        }
        if (!string.IsNullOrWhiteSpace(options.Security.Domain)) assignments.Add(new("IMsRdpClient", "Domain", options.Security.Domain));
        // Extended settings are added only when switched on or non-blank. False or blank values
        // produce no assignment at all.
        if (options.Security.EnableRdsAadAuthentication)
            assignments.Add(new("IMsRdpExtendedSettings", "EnableRdsAadAuth", true));
        if (!string.IsNullOrWhiteSpace(options.Security.KdcProxyName))
            assignments.Add(new("IMsRdpExtendedSettings", "KDCProxyName", options.Security.KdcProxyName));

        // No settingPath is passed here, so an unsupported multi-monitor entry carries a null
        // path. The same holds for the Remote Credential Guard, Restricted Admin and Gateway calls
        // below.
        AddOptional(options.Display.UseAllMonitors, RdpFeature.MultiMonitor, new("IMsRdpClientNonScriptable", "UseMultimon", true), capabilities, assignments, unsupported);
        if (options.Display.DynamicResolution)
        {
            // Only the RequiresRuntimeProbe level leads to the two assignments. Every other level
            // records the unsupported entry in the else branch.
            if (capabilities[RdpFeature.DynamicResolution] == RdpFeatureSupport.RequiresRuntimeProbe)
            {
                assignments.Add(new("IMsRdpClient9Method", "DynamicResolution", true));
                // Dynamic resolution is paired with client-side scaling.
                assignments.Add(new("IMsRdpClientAdvancedSettings", "SmartSizing", true));
            }
            else unsupported.Add(new(RdpFeature.DynamicResolution,
                "동적 해상도는 IMsRdpClient9.SyncSessionDisplaySettings가 필요한데 현재 ActiveX 세대에서 사용할 수 없습니다.",
                nameof(options.Display) + "." + nameof(options.Display.DynamicResolution)));
        }
        // When audio capture is Supported, the property is assigned directly, true when capture is
        // redirected. Otherwise AddOptional records the setting as unsupported, but only when
        // capture is requested; Disabled adds nothing.
        if (capabilities[RdpFeature.AudioCapture] == RdpFeatureSupport.Supported)
            assignments.Add(new("IMsRdpClientAdvancedSettings", "AudioCaptureRedirectionMode",
                options.Redirection.AudioCaptureMode != AudioCaptureMode.Disabled));
        else AddOptional(options.Redirection.AudioCaptureMode != AudioCaptureMode.Disabled, RdpFeature.AudioCapture, null, capabilities, assignments, unsupported, nameof(options.Redirection) + "." + nameof(options.Redirection.AudioCaptureMode));
        // Like connection sharing, SpanMonitors passes a null assignment, so a true value always
        // ends up as an unsupported entry.
        AddOptional(options.Display.SpanMonitors, RdpFeature.SpanMonitors,
            null, capabilities, assignments, unsupported, nameof(options.Display) + "." + nameof(options.Display.SpanMonitors));
        // Validate already demands UseAllMonitors whenever monitors are selected, so this entry
        // only appears alongside the UseMultimon request. The selections are joined with commas in
        // list order.
        if (options.Display.SelectedMonitors.Count > 0)
            AddOptional(true, RdpFeature.SelectedMonitors, new ActiveXPropertyAssignment(
                    "IMsRdpExtendedSettings", "SelectedMonitors",
                    string.Join(',', options.Display.SelectedMonitors)), capabilities, assignments, unsupported, nameof(options.Display) + "." + nameof(options.Display.SelectedMonitors));
        // AddExplicitUnsupported never consults capabilities. A true value always becomes an
        // unsupported entry with the given reason, and false adds nothing; the
        // MaximizeToCurrentDisplays call below behaves the same.
        AddExplicitUnsupported(options.Display.SingleMonitorInWindowedMode, RdpFeature.SingleMonitorInWindowedMode, nameof(options.Display) + "." + nameof(options.Display.SingleMonitorInWindowedMode), unsupported,
            "전체 화면을 나갈 때 단일 화면으로 전환하는 singlemoninwindowedmode는 mstsc 클라이언트 창 동작이며 공개 MsTscAx ActiveX setter가 없어 적용하지 않습니다. .rdp 값은 그대로 보존됩니다.");
        AddExplicitUnsupported(options.Display.MaximizeToCurrentDisplays, RdpFeature.MaximizeToCurrentDisplays, nameof(options.Display) + "." + nameof(options.Display.MaximizeToCurrentDisplays), unsupported,
            "최대화한 화면들로 전체 화면을 만드는 maximizetocurrentdisplays는 mstsc 클라이언트 창 동작이며 공개 MsTscAx ActiveX setter가 없어 적용하지 않습니다. .rdp 값은 그대로 보존됩니다.");
        // The camera block runs only when something differs from the defaults: a camera list,
        // encoding turned off, or a quality other than the default HighCompression. A default configuration adds
        // neither an assignment nor an unsupported entry.
        if (options.Redirection.Cameras.Count > 0 || options.Redirection.EncodeRedirectedVideo == false || options.Redirection.VideoCaptureEncodingQuality != VideoCaptureEncodingQuality.HighCompression)
        {
            // The camera request is assigned only at RequiresRuntimeProbe. At any other level one
            // entry is filed under the Cameras path, even when the block was entered because of
            // the encoding or quality settings.
            if (capabilities[RdpFeature.CameraRedirection] == RdpFeatureSupport.RequiresRuntimeProbe)
                assignments.Add(new("IMsRdpCameraRedirConfigCollection", "Configuration", new CameraRedirectionRequest(
                    options.Redirection.Cameras,
                    options.Redirection.EncodeRedirectedVideo,
                    options.Redirection.VideoCaptureEncodingQuality)));
            else unsupported.Add(new(RdpFeature.CameraRedirection, "개별 카메라 선택은 Windows 10 1803+ IMsRdpClientNonScriptable7.CameraRedirConfigCollection이 필요하지만 현재 ActiveX 세대에서 사용할 수 없습니다.", nameof(options.Redirection) + "." + nameof(options.Redirection.Cameras)));
        }
        // Never expand one requested USB device into an MTP/PTP collection entry.
        AddExplicitUnsupported(options.Redirection.UsbDevices.Count > 0, RdpFeature.UsbRedirection,
            nameof(options.Redirection) + "." + nameof(options.Redirection.UsbDevices), unsupported,
            "저수준 USB 선택은 usbdevicestoredirect RDP 속성이지만 설치된 MsTscAx 공식 TLB에는 동등한 공개 setter가 없습니다. MTP/PTP DeviceCollection으로 확대 적용하지 않습니다.");
        // WebAuthn and location use AddRuntimeProbedExtended. Unlike AddOptional, it assigns the
        // extended property both at Supported and at RequiresRuntimeProbe.
        AddRuntimeProbedExtended(options.Redirection.WebAuthn, RdpFeature.WebAuthnRedirection, "RedirectWebAuthn",
            nameof(options.Redirection) + "." + nameof(options.Redirection.WebAuthn), capabilities, assignments, unsupported);
        AddRuntimeProbedExtended(options.Redirection.Location, RdpFeature.LocationRedirection, "EnableLocationRedirection",
            nameof(options.Redirection) + "." + nameof(options.Redirection.Location), capabilities, assignments, unsupported);
        // Validate rejects having this and EnableRestrictedAdmin both on, so at most one of these
        // two calls does anything.
        AddOptional(options.Security.EnableRemoteCredentialGuard, RdpFeature.RemoteCredentialGuard, new("IMsRdpExtendedSettings", "RedirectedAuthentication", true), capabilities, assignments, unsupported);
        AddOptional(options.Security.EnableRestrictedAdmin, RdpFeature.RestrictedAdmin, new("IMsRdpExtendedSettings", "RestrictedLogon", true), capabilities, assignments, unsupported);
        // A null Gateway skips the whole block, so no transport settings are assigned and no
        // gateway policy entries are recorded.
        if (options.Gateway is not null)
        {
            // With AutoDetect, the first transport assignment is GatewayUsageMethod in detect
            // mode, and no GatewayHostname is produced. Otherwise the hostname comes from
            // GatewayAuthority. Below Supported, AddOptional records one unsupported entry with a
            // null path, and the block that follows is skipped.
            AddOptional(true, RdpFeature.Gateway,
                options.Gateway.AutoDetect
                    ? new("IMsRdpClientTransportSettings", "GatewayUsageMethod",
                        TSC_PROXY_MODE_DETECT)
                    : new("IMsRdpClientTransportSettings", "GatewayHostname",
                        GatewayAuthority(options.Gateway.Endpoint)), capabilities, assignments, unsupported);
            // The remaining gateway properties are added only at Supported, the same condition
            // under which AddOptional emitted the first assignment.
            if (capabilities[RdpFeature.Gateway] == RdpFeatureSupport.Supported)
            {
                assignments.Add(new("IMsRdpClientTransportSettings", "GatewayProfileUsageMethod",
                    TSC_PROXY_PROFILE_MODE_EXPLICIT));
                // Without AutoDetect, the usage method is chosen here instead: detect mode when
                // BypassForLocalAddresses is true, direct mode otherwise.
                if (!options.Gateway.AutoDetect)
                    assignments.Add(new("IMsRdpClientTransportSettings", "GatewayUsageMethod",
                        options.Gateway.BypassForLocalAddresses ? TSC_PROXY_MODE_DETECT : TSC_PROXY_MODE_DIRECT));
                // GatewayAuthenticationValue throws for an undefined method. Validate does not
                // check this value, so an out-of-range AuthenticationMethod makes Map throw only
                // when the gateway is Supported. One computed value feeds both credential-source
                // properties.
                var gatewayAuthentication = GatewayAuthenticationValue(options.Gateway.AuthenticationMethod);
                assignments.Add(new("IMsRdpClientTransportSettings", "GatewayCredsSource", gatewayAuthentication));
                assignments.Add(new("IMsRdpClientTransportSettings", "GatewayUserSelectedCredsSource", gatewayAuthentication));
                // PromptCredentialOnce maps to 1 and otherwise to 0, cast to uint.
                assignments.Add(new("IMsRdpClientTransportSettings", "GatewayCredSharing",
                    (uint)(options.Gateway.PromptCredentialOnce ? 1 : 0)));
                // Public mode suppresses GatewayUsername even when a hint is given.
                if (!options.Session.PublicMode && !string.IsNullOrWhiteSpace(options.Gateway.UserNameHint))
                    assignments.Add(new("IMsRdpClientTransportSettings", "GatewayUsername", options.Gateway.UserNameHint));
                if (options.Session.PublicMode)
                {
                    // In public mode, a Stored source or any non-blank reference gives one entry.
                    // Its path names CredentialSource when the source is Stored, and
                    // CredentialReference otherwise.
                    if (options.Gateway.CredentialSource == GatewayCredentialSource.Stored || !string.IsNullOrWhiteSpace(options.Gateway.CredentialReference))
                        unsupported.Add(new(RdpFeature.GatewayCredentialPolicy, "공용 모드에서는 저장된 Gateway 자격 증명을 사용할 수 없습니다.", options.Gateway.CredentialSource == GatewayCredentialSource.Stored ? nameof(options.Gateway)+"."+nameof(options.Gateway.CredentialSource) : nameof(options.Gateway)+"."+nameof(options.Gateway.CredentialReference)));
                }
                // This check does not depend on public mode. Public mode with a Stored source and
                // a blank reference therefore yields two entries: one from the block above and
                // this one.
                if (options.Gateway.CredentialSource == GatewayCredentialSource.Stored && string.IsNullOrWhiteSpace(options.Gateway.CredentialReference))
                    unsupported.Add(new(RdpFeature.GatewayCredentialPolicy, "저장된 Gateway 자격 증명을 선택했지만 별도 Gateway 자격 증명 참조가 없습니다. Gateway Windows 보안 입력을 실행하세요.", nameof(options.Gateway)+"."+nameof(options.Gateway.CredentialReference)));
                // These policy checks only append unsupported entries. The GatewayCredsSource and
                // GatewayUserSelectedCredsSource assignments made above stay in the list.
                if (options.Gateway.CredentialSource == GatewayCredentialSource.UseRemoteSession)
                    unsupported.Add(new(RdpFeature.GatewayCredentialPolicy, "원격 세션 자격 증명 공유는 IMsRdpClientTransportSettings의 인증 방식 속성만으로 안전하게 증명할 수 없어 적용하지 않았습니다.", nameof(options.Gateway)+"."+nameof(options.Gateway.CredentialSource)));
                // A SmartCard credential source requires the SmartCard authentication method; any
                // other method records an entry under the AuthenticationMethod path.
                if (options.Gateway.CredentialSource == GatewayCredentialSource.SmartCard && options.Gateway.AuthenticationMethod != GatewayAuthenticationMethod.SmartCard)
                    unsupported.Add(new(RdpFeature.GatewayCredentialPolicy, "Gateway 스마트 카드 자격 증명 원본에는 SmartCard 인증 방식을 함께 선택해야 합니다.", nameof(options.Gateway)+"."+nameof(options.Gateway.AuthenticationMethod)));
            }
        }
        // StartProgram never appears together with RemoteApp assignments, because Validate rejects
        // that combination. WorkingDirectory on the next line is not part of that check.
        if (!string.IsNullOrWhiteSpace(options.Session.StartProgram)) assignments.Add(new("IMsRdpClientSecuredSettings", "StartProgram", options.Session.StartProgram));
        if (!string.IsNullOrWhiteSpace(options.Session.WorkingDirectory)) assignments.Add(new("IMsRdpClientSecuredSettings", "WorkDir", options.Session.WorkingDirectory));
        if (options.RemoteApplication is not null)
        {
            // RemoteProgramMode goes through AddOptional, which records one entry under the
            // Program path when RemoteApp is not Supported. In that case none of the program
            // properties or metadata checks below run.
            AddOptional(true, RdpFeature.RemoteApp,
                new ActiveXPropertyAssignment("ITSRemoteProgram", "RemoteProgramMode", true),
                capabilities, assignments, unsupported, nameof(options.RemoteApplication)+"."+nameof(options.RemoteApplication.Program));
            if (capabilities[RdpFeature.RemoteApp] == RdpFeatureSupport.Supported)
            {
                // Program is assigned as given, with no blank check. Name and CommandLine are
                // skipped when blank.
                assignments.Add(new("ITSRemoteProgram", "RemoteApplicationProgram", options.RemoteApplication.Program));
                if (!string.IsNullOrWhiteSpace(options.RemoteApplication.Name))
                    assignments.Add(new("ITSRemoteProgram", "RemoteApplicationName", options.RemoteApplication.Name));
                if (!string.IsNullOrWhiteSpace(options.RemoteApplication.CommandLine))
                    assignments.Add(new("ITSRemoteProgram", "RemoteApplicationArgs", options.RemoteApplication.CommandLine));
                // Any nonzero CommandLineSetting is reported as unsupported; no property is
                // assigned for it.
                if (options.RemoteApplication.CommandLineSetting != 0)
                    unsupported.Add(new(RdpFeature.RemoteAppMetadata,
                        "ITSRemoteProgram2는 RemoteApplicationArgs만 제공하고 .rdp 명령줄 허용 정책 값을 제공하지 않습니다.",
                        nameof(options.RemoteApplication) + "." +
                        nameof(options.RemoteApplication.CommandLineSetting)));
                // AddUnsupportedValue reports Icon and Guid only when they hold non-blank text.
                AddUnsupportedValue(options.RemoteApplication.Icon, RdpFeature.RemoteAppMetadata, nameof(options.RemoteApplication) + "." + nameof(options.RemoteApplication.Icon), "ITSRemoteProgram2에는 RemoteApp 아이콘 메타데이터 속성이 없습니다.", unsupported);
                AddUnsupportedValue(options.RemoteApplication.Guid, RdpFeature.RemoteAppMetadata, nameof(options.RemoteApplication) + "." + nameof(options.RemoteApplication.Guid), "ITSRemoteProgram2에는 RemoteApp GUID 메타데이터 속성이 없습니다.", unsupported);
            }
        }
        // The result receives both lists as built, together with the shared static
        // HandledOptionPaths instance.
        return new(assignments, unsupported, HandledOptionPaths);
    }

    /// <summary>
    /// Numeric values written to GatewayUsageMethod and GatewayProfileUsageMethod. Map chooses
    /// between DIRECT and DETECT for the usage method, and always uses EXPLICIT for the profile
    /// method.
    /// </summary>
    private const uint TSC_PROXY_MODE_DIRECT = 1;
    private const uint TSC_PROXY_MODE_DETECT = 2;
    private const uint TSC_PROXY_PROFILE_MODE_EXPLICIT = 1;

    /// <summary>
    /// Shared decision for capability-gated options, and nothing happens when requested is false.
    /// An assignment is added only when the feature is Supported and an assignment was supplied.
    /// Every other case records an unsupported entry: RequiresRuntimeProbe gets a runtime-check
    /// reason, and any other level gets a reason naming capabilities.Generation. A null assignment
    /// therefore turns any request into an unsupported entry. settingPath defaults to null.
    /// </summary>
    private static void AddOptional(bool requested, RdpFeature feature, ActiveXPropertyAssignment? assignment, WindowsRdpCapabilities capabilities, ICollection<ActiveXPropertyAssignment> assignments, ICollection<UnsupportedRdpSetting> unsupported, string? settingPath = null)
    {
        if (!requested) return;
        var support = capabilities[feature];
        if (support == RdpFeatureSupport.Supported && assignment is not null) assignments.Add(assignment);
        else unsupported.Add(new(feature, support == RdpFeatureSupport.RequiresRuntimeProbe ? "ActiveX 인스턴스에서 런타임 지원 확인이 필요합니다." : $"RDP ActiveX {capabilities.Generation}에서 지원되지 않습니다.", settingPath));
    }

    /// <summary>
    /// Variant for extended properties that accepts RequiresRuntimeProbe as well as Supported and
    /// always assigns true on IMsRdpExtendedSettings. Any other level adds an entry whose reason
    /// embeds the property name and whose path is always set.
    /// </summary>
    private static void AddRuntimeProbedExtended(
        bool requested, RdpFeature feature, string property, string path,
        WindowsRdpCapabilities capabilities,
        ICollection<ActiveXPropertyAssignment> assignments,
        ICollection<UnsupportedRdpSetting> unsupported)
    {
        if (!requested) return;
        var support = capabilities[feature];
        if (support is RdpFeatureSupport.Supported or RdpFeatureSupport.RequiresRuntimeProbe)
        {
            assignments.Add(new("IMsRdpExtendedSettings", property, true));
        }
        else unsupported.Add(new(feature,
            property + "는 현재 Windows/RDP ActiveX 세대에서 공개된 extended property로 사용할 수 없습니다.", path));
    }

    /// <summary>
    /// Treats null, empty and whitespace as "not requested". Only real text produces an entry
    /// carrying the caller's reason.
    /// </summary>
    private static void AddUnsupportedValue(string? value, RdpFeature feature, string path, string reason,
        ICollection<UnsupportedRdpSetting> unsupported)
    {
        if (!string.IsNullOrWhiteSpace(value))
            unsupported.Add(new(feature, reason, path));
    }

    // Port 443 is omitted from the gateway authority.
    private static string GatewayAuthority(RdpEndpoint endpoint)
    {
        // A host containing a colon is wrapped in brackets so the port suffix stays unambiguous.
        // For example, host "a:b" with port 8443 becomes "[a:b]:8443", and a plain host "h" with
        // port 3391 becomes "h:3391".
        var host = endpoint.Host.Contains(':', StringComparison.Ordinal)
            ? "[" + endpoint.Host + "]"
            : endpoint.Host;
        return endpoint.Port == 443 ? host : $"{host}:{endpoint.Port}";
    }

    /// <summary>
    /// Password maps to 0, SmartCard to 1 and Prompt to 4. Any other enum value throws instead
    /// of passing an unmapped number to the control.
    /// </summary>
    private static uint GatewayAuthenticationValue(GatewayAuthenticationMethod method) => method switch
    {
        GatewayAuthenticationMethod.Password => 0,
        GatewayAuthenticationMethod.SmartCard => 1,
        GatewayAuthenticationMethod.Prompt => 4,
        _ => throw new ArgumentOutOfRangeException(nameof(method)),
    };

    /// <summary>
    /// Appends an entry whenever requested is true, without looking at capabilities. Used for
    /// options that are reported rather than applied.
    /// </summary>
    private static void AddExplicitUnsupported(bool requested, RdpFeature feature, string path, ICollection<UnsupportedRdpSetting> unsupported, string reason)
    {
        if (requested) unsupported.Add(new(feature, reason, path));
    }

    /// <summary>
    /// Builds the PerformanceFlags mask. The flags 0x01, 0x02, 0x04, 0x08 and 0x40 are set when the
    /// matching option is off, while FontSmoothing and DesktopComposition set 0x80 and 0x100 when
    /// on. With all seven options true the result is 0x180 (384). Wallpaper off, dragging off, font
    /// smoothing on and the rest at their non-setting values give 0x83 (131). Bits 0x10 and 0x20
    /// are never set here.
    /// </summary>
    private static int PerformanceFlags(ExperienceOptions value)
    {
        var flags = 0;
        if (!value.DesktopWallpaper) flags |= 0x01;
        if (!value.ShowWindowContentsWhileDragging) flags |= 0x02;
        if (!value.MenuAnimations) flags |= 0x04;
        if (!value.VisualStyles) flags |= 0x08;
        if (!value.CursorSettings) flags |= 0x40;
        if (value.FontSmoothing) flags |= 0x80;
        if (value.DesktopComposition) flags |= 0x100;
        return flags;
    }

    /// <summary>
    /// Throws on the first failed rule. It checks host presence and control characters, then port 1
    /// to 65535, then width and height each 200 to 16384 (199 or 16385 fails). Next come color
    /// depth of exactly 15, 16, 24 or 32, the exclusive security and monitor modes, defined enum
    /// values, selected monitors needing multimon, RemoteApp against StartProgram, channel names
    /// and camera selections.
    /// </summary>
    private static void Validate(RdpEndpoint endpoint, ConnectionOptions options)
    {
        if (string.IsNullOrWhiteSpace(endpoint.Host)) throw new ArgumentException("Host is required.", nameof(endpoint));
        // Rejects hosts with embedded control characters such as tabs or newlines before the host
        // becomes the Server value.
        if (endpoint.Host.Any(char.IsControl)) throw new ArgumentException("Host contains a control character.", nameof(endpoint));
        if (endpoint.Port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(endpoint));
        if (options.Display.Width is < 200 or > 16384 || options.Display.Height is < 200 or > 16384) throw new ArgumentOutOfRangeException(nameof(options));
        if (options.Display.ColorDepth is not (15 or 16 or 24 or 32)) throw new ArgumentOutOfRangeException(nameof(options));
        if (options.Security.EnableRemoteCredentialGuard && options.Security.EnableRestrictedAdmin) throw new ArgumentException("Remote Credential Guard and Restricted Admin are mutually exclusive.", nameof(options));
        // Enum.IsDefined rejects integers that name no declared member, so an arbitrary cast value
        // fails here instead of reaching the uint cast in Map.
        if (!Enum.IsDefined(options.Security.ServerAuthenticationFailure))
            throw new ArgumentOutOfRangeException(nameof(options), "Server authentication failure policy must be Warn (1) or DoNotConnect (2); level 0 is never applied.");
        if (!Enum.IsDefined(options.Redirection.AudioPlaybackMode) || !Enum.IsDefined(options.Redirection.AudioCaptureMode))
            throw new ArgumentOutOfRangeException(nameof(options), "Audio redirection mode is invalid.");
        if (options.Display.UseAllMonitors && options.Display.SpanMonitors) throw new ArgumentException("Multimon and span modes are mutually exclusive.", nameof(options));
        if (options.Display.SelectedMonitors.Count > 0 && !options.Display.UseAllMonitors)
            throw new ArgumentException("Selected monitors require multimon mode.", nameof(options));
        if (options.RemoteApplication is not null && !string.IsNullOrWhiteSpace(options.Session.StartProgram))
            throw new ArgumentException("RemoteApp and desktop start program are mutually exclusive.", nameof(options));
        // Duplicates are compared ignoring case, so "abc" and "ABC" collide. The length rule
        // counts the joining commas, matching the string Map later builds with string.Join.
        if (options.Redirection.VirtualChannels.Count > 32 ||
            options.Redirection.VirtualChannels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != options.Redirection.VirtualChannels.Count ||
            options.Redirection.VirtualChannels.Any(name => name.Length is < 1 or > 7 || name.Any(ch => !IsAsciiLetter(ch))) ||
            string.Join(',', options.Redirection.VirtualChannels).Length > 300)
            throw new ArgumentException("Static virtual channel names must be unique 1-7 character ASCII alphabetic values with a combined limit of 300.", nameof(options));
        // Each camera string must pass CameraSelection.TryParse. The parsed value is discarded,
        // and Map passes the original strings on unchanged.
        if (options.Redirection.Cameras.Any(value => !CameraSelection.TryParse(value, out _)))
            throw new ArgumentException("Camera selections must be '*', a bounded symbolic link, 'instance:<id>', or 'symbolic:<link>'.", nameof(options));
    }

    /// <summary>
    /// Accepts only a to z and A to Z. Unlike char.IsLetter, it rejects letters outside ASCII.
    /// </summary>
    private static bool IsAsciiLetter(char value) => value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
