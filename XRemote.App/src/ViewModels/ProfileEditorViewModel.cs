/*
 * Holds the editable state of one connection profile for a data-bound form and keeps dependent
 * state consistent as fields change. From copies a ConnectionProfile's nested option groups into
 * the properties. Most setters go through Set, which stores a changed value and raises
 * PropertyChanged. They then raise the computed error, label, hint and enablement properties that
 * read that value. Some setters also clear related fields so exclusive choices stay apart, and the
 * display preset index is kept in step with Width, Height and FullScreen behind a guard flag.
 * Validation is reported as nullable error strings, not exceptions, so invalid values are still
 * stored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using XRemote.Abstractions;
using XRemote.Core;

namespace XRemote.App.ViewModels;

/// <summary>
/// Implements INotifyPropertyChanged so a binding layer can follow changes; properties declared as
/// plain auto-properties raise no notification when assigned.
/// </summary>
public sealed class ProfileEditorViewModel : INotifyPropertyChanged
{
    private int width = 1280, height = 720, colorDepth = 32;
    /// <summary>
    /// Starts at preset index 2, which is 1280×720 in DisplayPresetSizes, so it agrees with the
    /// initial width and height.
    /// </summary>
    private int displayPreset = 2;
    private bool fullScreen, useAllMonitors, spanMonitors;
    private string selectedMonitors = string.Empty;
    private bool singleMonitorInWindowedMode, maximizeToCurrentDisplays;
    /// <summary>
    /// True only while the DisplayPreset setter writes FullScreen, Width and Height, so
    /// SyncDisplayPresetIndicator does not recompute an index from a half-updated size and
    /// overwrite the one being applied.
    /// </summary>
    private bool applyingDisplayPreset;
    private bool publicMode, persistentBitmapCache = true;
    private string startProgram = string.Empty;
    private bool gatewayEnabled, gatewayAutoDetect;
    private string gatewayEndpoint = string.Empty;
    private ConnectionType connectionType = ConnectionType.Automatic;
    private bool detectBandwidthAutomatically = true;
    private bool visualStyles = true;
    private bool remoteAppEnabled;
    private int remoteAppCommandLineSetting;
    private bool desktopWallpaper, fontSmoothing, desktopComposition, showWindowContentsWhileDragging, menuAnimations;
    private bool drives, plugAndPlayDevices, remoteCredentialGuard, restrictedAdmin;
    private string selectedDrives = string.Empty;
    private string selectedDevices = string.Empty;
    private string cameras = string.Empty;
    private string usbDevices = string.Empty;
    private string virtualChannels = string.Empty;
    private string kdcProxyName = string.Empty;
    private string displayName = string.Empty;
    private string endpoint = string.Empty;
    private string userNameHint = string.Empty;
    private string domain = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Same static lists that ColorDepthError and RemoteAppCommandLineSettingError test against, so
    /// the choices offered and the accepted values agree.
    /// </summary>
    public IReadOnlyList<int> ColorDepthOptions => SupportedColorDepths;
    public IReadOnlyList<int> RemoteAppCommandLineSettingOptions => SupportedRemoteAppCommandLineSettings;
    public Guid? ProfileId { get; set; }
    /// <summary>
    /// Copied from the profile's UpdatedAtUtc by From or set by BindIdentity; this class only
    /// stores it.
    /// </summary>
    public DateTimeOffset? ExpectedUpdatedAtUtc { get; set; }
    /// <summary>
    /// Null is stored as an empty string, so the string-backed properties never hold null.
    /// </summary>
    public string DisplayName { get => displayName; set => Set(ref displayName, value ?? string.Empty); }
    public string Endpoint
    {
        get => endpoint;
        set => Set(ref endpoint, WithoutRdpScheme(value));
    }
    public string UserNameHint { get => userNameHint; set => Set(ref userNameHint, value ?? string.Empty); }
    public string Domain { get => domain; set => Set(ref domain, value ?? string.Empty); }
    /// <summary>
    /// Auto-property: setting it raises no PropertyChanged.
    /// </summary>
    public bool EnableRdsAadAuthentication { get; set; }
    public string KdcProxyName
    {
        get => kdcProxyName;
        set
        {
            // The error is re-raised only when Set reports the stored value actually changed.
            if (Set(ref kdcProxyName, value ?? string.Empty)) Raise(nameof(KdcProxyNameError));
        }
    }
    /// <summary>
    /// Blank means no proxy and is accepted. Otherwise the name must be at most 253 characters,
    /// have no surrounding whitespace, contain no colon (so no port and no scheme), and be classed
    /// as DNS by Uri.CheckHostName; "kdc.example.com" passes, "kdc.example.com:443" fails. The
    /// blank test short-circuits because &amp;&amp; binds tighter than ||.
    /// </summary>
    public string? KdcProxyNameError => string.IsNullOrWhiteSpace(KdcProxyName) || KdcProxyName.Length <= 253 && KdcProxyName == KdcProxyName.Trim() && !KdcProxyName.Contains(':') && Uri.CheckHostName(KdcProxyName) == UriHostNameType.Dns ? null : "KDC Proxy는 포트나 URL이 없는 DNS 이름이어야 합니다.";
    public string? CredentialReference { get; set; }
    /// <summary>
    /// Any non-blank reference counts as stored; the reference's value is never placed in the
    /// status text.
    /// </summary>
    public bool HasStoredCredential => !string.IsNullOrWhiteSpace(CredentialReference);
    public bool WindowsManagesHostCredential { get; set; }
    /// <summary>
    /// A stored reference takes precedence over WindowsManagesHostCredential. CredentialReference
    /// is an auto-property, so this status is not raised when it changes; BindIdentity raises it
    /// explicitly.
    /// </summary>
    public string HostCredentialStatus => HasStoredCredential
        ? "저장됨 · 값은 표시되지 않습니다."
        : WindowsManagesHostCredential
            ? "Windows에 맡김 · 연결할 때 Windows 보안 창이 묻고 \"기억\"하면 다음부터 묻지 않습니다."
            : "저장된 자격 증명 없음";
    public int Width
    {
        get => width;
        set
        {
            // Returns early when unchanged, so no dependent property is raised and the preset is
            // not recomputed.
            if (!Set(ref width, value)) return;
            Raise(nameof(WidthError));
            Raise(nameof(DisplayPresetLabel));
            // Moves the preset to the nearest size unless a preset is being applied; setting Width
            // to 1900 with Height 1080 moves it to index 5 (1920×1080).
            SyncDisplayPresetIndicator();
        }
    }
    public int Height
    {
        get => height;
        set
        {
            if (!Set(ref height, value)) return;
            Raise(nameof(HeightError));
            Raise(nameof(DisplayPresetLabel));
            SyncDisplayPresetIndicator();
        }
    }
    public int ColorDepth
    {
        get => colorDepth;
        set
        {
            // Any int is stored; values outside SupportedColorDepths show up only through
            // ColorDepthError and the fallback label.
            if (!Set(ref colorDepth, value)) return;
            Raise(nameof(ColorDepthError));
            Raise(nameof(ColorDepthLabel));
        }
    }
    public int DisplayPreset
    {
        get => displayPreset;
        set
        {
            // Index DisplayPresetSizes.Count (6) means full screen; anything outside 0..6 is
            // clamped, so 9 becomes 6 and -1 becomes 0.
            int normalized = Math.Clamp(value, 0, DisplayPresetSizes.Count);
            if (!Set(ref displayPreset, normalized)) return;
            // The flag covers the FullScreen, Width and Height writes below, so their setters skip
            // SyncDisplayPresetIndicator. The finally clears it even if a setter throws.
            applyingDisplayPreset = true;
            try
            {
                // Choosing full screen keeps the current Width and Height. Choosing a size turns
                // full screen off first, then assigns both dimensions through their setters so
                // their errors and labels are raised.
                if (normalized == DisplayPresetSizes.Count) FullScreen = true; else
                {
                    FullScreen = false;
                    (Width, Height) = DisplayPresetSizes[normalized];
                }
            }
            finally { applyingDisplayPreset = false; }
            // Needed for the full-screen case, where Width and Height do not change and so never
            // raise the label themselves.
            Raise(nameof(DisplayPresetLabel));
        }
    }
    public string DisplayPresetLabel => DisplayPreset == DisplayPresetSizes.Count ? "전체 화면" : $"{Width} × {Height}";
    /// <summary>
    /// Inclusive range: 200 and 16384 pass, 199 and 16385 fail.
    /// </summary>
    public string? WidthError => Width is < 200 or > 16384 ? "너비는 200~16384 범위여야 합니다." : null;
    public string? HeightError => Height is < 200 or > 16384 ? "높이는 200~16384 범위여야 합니다." : null;
    /// <summary>
    /// Shared by every instance; membership tests against these lists decide the color-depth and
    /// command-line-setting errors.
    /// </summary>
    public static IReadOnlyList<int> SupportedColorDepths { get; } = [15, 16, 24, 32];
    public static IReadOnlyList<int> SupportedRemoteAppCommandLineSettings { get; } = [0, 1, 2];
    public string? ColorDepthError => SupportedColorDepths.Contains(ColorDepth) ? null : "색 깊이는 15, 16, 24 또는 32여야 합니다.";
    /// <summary>
    /// An unlisted depth gets a fallback label instead of an exception.
    /// </summary>
    public string ColorDepthLabel => ColorDepth switch
    {
        15 => "High Color (15비트)",
        16 => "High Color (16비트)",
        24 => "True Color (24비트)",
        32 => "최고 품질 (32비트)",
        _ => "지원되지 않는 색 품질"
    };
    public bool FullScreen
    {
        get => fullScreen;
        set
        {
            if (!Set(ref fullScreen, value)) return;
            // All monitor enablement flags read FullScreen, so they are re-raised. UseAllMonitors
            // and SpanMonitors are not cleared when full screen turns off; they keep their values
            // while their controls are disabled.
            RaiseMonitorState();
            // Full screen moves the preset index to Count; leaving it moves the index back to the
            // size nearest Width and Height.
            SyncDisplayPresetIndicator();
        }
    }
    public bool UseAllMonitors
    {
        get => useAllMonitors;
        set
        {
            if (!Set(ref useAllMonitors, value)) return;
            // Use-all and span exclude each other. The span field is cleared directly, so the
            // SpanMonitors setter's own clearing logic does not run, and its change is raised by
            // hand.
            if (value && spanMonitors)
            {
                spanMonitors = false;
                Raise(nameof(SpanMonitors));
            }
            // Turning use-all off discards the monitor list and the windowed options, since those
            // are only editable in use-all mode.
            if (!value && selectedMonitors.Length > 0)
            {
                selectedMonitors = string.Empty;
                Raise(nameof(SelectedMonitors));
            }
            if (!value) ClearMultiMonitorWindowOptions();
            RaiseMonitorState();
        }
    }
    public bool SpanMonitors
    {
        get => spanMonitors;
        set
        {
            if (!Set(ref spanMonitors, value)) return;
            // Mirror of the UseAllMonitors setter: spanning clears use-all, the monitor list and
            // the windowed options, each written as a field and raised by hand.
            if (value && useAllMonitors)
            {
                useAllMonitors = false;
                Raise(nameof(UseAllMonitors));
            }
            if (value && selectedMonitors.Length > 0)
            {
                selectedMonitors = string.Empty;
                Raise(nameof(SelectedMonitors));
            }
            if (value) ClearMultiMonitorWindowOptions();
            RaiseMonitorState();
        }
    }
    /// <summary>
    /// Stored as entered, a comma-separated ID list; this class does not validate it.
    /// </summary>
    public string SelectedMonitors { get => selectedMonitors; set => Set(ref selectedMonitors, value ?? string.Empty); }
    public bool SingleMonitorInWindowedMode { get => singleMonitorInWindowedMode; set => Set(ref singleMonitorInWindowedMode, value); }
    public bool MaximizeToCurrentDisplays { get => maximizeToCurrentDisplays; set => Set(ref maximizeToCurrentDisplays, value); }
    /// <summary>
    /// Each flag needs full screen. Use-all and span each require the other to be off, and the
    /// selected-monitor and windowed options require use-all without span.
    /// </summary>
    public bool CanUseAllMonitors => FullScreen && !SpanMonitors;
    public bool CanSpanMonitors => FullScreen && !UseAllMonitors;
    public bool CanEditSelectedMonitors => FullScreen && UseAllMonitors && !SpanMonitors;
    public bool CanUseMultiMonitorWindowOptions => FullScreen && UseAllMonitors && !SpanMonitors;
    /// <summary>
    /// The hint picks its text from the same conditions, checked in order: editable, then full
    /// screen without use-all, then not full screen.
    /// </summary>
    public string MonitorSelectionHint => CanEditSelectedMonitors
        ? "모든 모니터 모드에서 사용할 모니터 ID를 쉼표로 구분하세요."
        : FullScreen ? "선택 모니터는 모든 모니터 모드에서만 설정할 수 있습니다." : "다중 모니터는 전체 화면에서만 사용할 수 있습니다.";
    /// <summary>
    /// From here, plain auto-properties are copied in and out by From and raise nothing when set.
    /// </summary>
    public KeyboardHookMode KeyboardHook { get; set; } = KeyboardHookMode.Remote;
    public bool DynamicResolution { get; set; } = true;
    public bool Clipboard { get; set; } = true;
    public AudioPlaybackMode AudioPlaybackMode { get; set; }
    public AudioCaptureMode AudioCaptureMode { get; set; } = AudioCaptureMode.RedirectToRemote;
    public bool Printers { get; set; }
    public bool SmartCards { get; set; }
    public bool Drives
    {
        get => drives;
        set
        {
            if (!Set(ref drives, value)) return;
            // Whole-drive redirection and a drive list exclude each other: turning Drives on
            // clears the list, and the SelectedDrives setter turns Drives off when a list is
            // entered.
            if (value && selectedDrives.Length > 0)
            {
                selectedDrives = string.Empty;
                Raise(nameof(SelectedDrives));
            }
            // Raised on every change of Drives, because the individual-drive control is enabled
            // only while Drives is off.
            Raise(nameof(CanSelectIndividualDrives));
        }
    }
    public bool RedirectDynamicDrives { get; set; }
    public string SelectedDrives
    {
        get => selectedDrives;
        set
        {
            // Normalized before Set, so null and "" compare equal to an empty field and raise
            // nothing.
            value ??= string.Empty;
            if (!Set(ref selectedDrives, value)) return;
            // Entering a non-empty list turns whole-drive redirection off; clearing the list
            // leaves Drives as it is.
            if (value.Length > 0 && drives)
            {
                drives = false;
                Raise(nameof(Drives));
            }
            Raise(nameof(CanSelectIndividualDrives));
        }
    }
    public bool CanSelectIndividualDrives => !Drives;
    public bool ComPorts { get; set; }
    public bool Location { get; set; }
    public bool PlugAndPlayDevices
    {
        get => plugAndPlayDevices;
        set
        {
            if (!Set(ref plugAndPlayDevices, value)) return;
            // All-device redirection and a device list exclude each other in the same way as
            // drives, but no enablement property is raised.
            if (value && selectedDevices.Length > 0)
            {
                selectedDevices = string.Empty;
                Raise(nameof(SelectedDevices));
            }
        }
    }
    public bool RedirectDynamicDevices { get; set; }
    public string SelectedDevices
    {
        get => selectedDevices;
        set
        {
            value ??= string.Empty;
            if (!Set(ref selectedDevices, value)) return;
            // A non-empty device list turns all-device redirection off; an empty list changes
            // nothing else.
            if (value.Length > 0 && plugAndPlayDevices)
            {
                plugAndPlayDevices = false;
                Raise(nameof(PlugAndPlayDevices));
            }
        }
    }
    public string Cameras
    {
        get => cameras;
        set
        {
            if (Set(ref cameras, value ?? string.Empty)) Raise(nameof(CamerasError));
        }
    }
    /// <summary>
    /// Semicolon-separated, at most 64 entries of up to 512 characters each, with no control
    /// characters; blank input is valid.
    /// </summary>
    public string? CamerasError => ValidDelimited(Cameras, ';', 64, 512) ? null : "카메라는 최대 64개이며 각 항목은 제어 문자 없이 512자 이하여야 합니다.";
    public bool EncodeRedirectedVideo { get; set; } = true;
    public VideoCaptureEncodingQuality VideoCaptureEncodingQuality { get; set; }
    public string UsbDevices
    {
        get => usbDevices;
        set
        {
            if (Set(ref usbDevices, value ?? string.Empty)) Raise(nameof(UsbDevicesError));
        }
    }
    public string? UsbDevicesError
    {
        get
        {
            // The text is checked for count and length first, and only then are the parsed entries
            // passed to UsbDeviceSelectionPolicy.IsValid as an ordered policy.
            if (!TryDelimited(UsbDevices, ';', 64, 512, out var values))
                return "USB 정책은 최대 64개이며 각 항목은 제어 문자 없이 512자 이하여야 합니다.";
            return UsbDeviceSelectionPolicy.IsValid(values)
                ? null
                : "USB 정책은 전체(*)·클래스·포함 장치·제외 장치 순서이며 중복할 수 없습니다.";
        }
    }
    public bool WebAuthn { get; set; }
    public string VirtualChannels
    {
        get => virtualChannels;
        set
        {
            if (Set(ref virtualChannels, value ?? string.Empty)) Raise(nameof(VirtualChannelsError));
        }
    }
    /// <summary>
    /// The validity test is shared as InvalidVirtualChannels, which also returns the parsed list;
    /// here only the result is used.
    /// </summary>
    public string? VirtualChannelsError => InvalidVirtualChannels(VirtualChannels, out _)
        ? "가상 채널은 중복 없이 1~7자의 영문 이름을 쉼표로 구분해야 합니다."
        : null;
    /// <summary>
    /// Returns true when invalid. Names are comma-separated and trimmed, at most 32, each 1 to 7
    /// ASCII letters, unique ignoring case, and at most 300 characters when rejoined. "RDPDR,
    /// cliprdr" yields two names; "abc,ABC" fails as a duplicate and "dr1" fails on the digit.
    /// </summary>
    internal static bool InvalidVirtualChannels(string? text, out SettingList<string> values) => !TryDelimited(text, ',', 32, 7, out values)
            || values.Any(value => value.Any(character => !char.IsAsciiLetter(character)))
            || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Count
            || string.Join(',', values).Length > 300;
    /// <summary>
    /// The keyboard hook choice is only editable while the Windows key is enabled; the
    /// EnableWindowsKey setter raises this.
    /// </summary>
    public bool IsKeyboardHookSelectionEnabled => EnableWindowsKey;
    public ConnectionType ConnectionType
    {
        get => connectionType;
        set
        {
            if (!Set(ref connectionType, value)) return;
            // Picking a speed rewrites bandwidth detection and the effect flags. It runs before
            // the enablement and hint are raised, so they see the new
            // DetectBandwidthAutomatically.
            ApplyExperiencePreset(value);
            Raise(nameof(IsExperienceEffectEditingEnabled));
            Raise(nameof(ExperiencePresetHint));
        }
    }
    public bool DetectBandwidthAutomatically
    {
        get => detectBandwidthAutomatically;
        set
        {
            // Turning detection off with Automatic still selected makes the effects editable
            // without applying any preset.
            if (!Set(ref detectBandwidthAutomatically, value)) return;
            Raise(nameof(IsExperienceEffectEditingEnabled));
            Raise(nameof(ExperiencePresetHint));
        }
    }
    /// <summary>
    /// Effects become editable when a fixed speed is chosen or when detection is turned off.
    /// </summary>
    public bool IsExperienceEffectEditingEnabled => ConnectionType != ConnectionType.Automatic || !DetectBandwidthAutomatically;
    public string ExperiencePresetHint => IsExperienceEffectEditingEnabled
        ? "속도 프리셋이 Microsoft 권장 시각 효과 조합을 적용합니다. 이후 각 항목을 조정할 수 있습니다."
        : "연결 품질 자동 감지 중에는 클라이언트가 네트워크 상태에 맞춰 시각 효과를 선택합니다.";
    public bool Compression { get; set; } = true;
    public bool DesktopWallpaper { get => desktopWallpaper; set => Set(ref desktopWallpaper, value); }
    public bool FontSmoothing { get => fontSmoothing; set => Set(ref fontSmoothing, value); }
    public bool DesktopComposition { get => desktopComposition; set => Set(ref desktopComposition, value); }
    public bool ShowWindowContentsWhileDragging { get => showWindowContentsWhileDragging; set => Set(ref showWindowContentsWhileDragging, value); }
    public bool MenuAnimations { get => menuAnimations; set => Set(ref menuAnimations, value); }
    public bool VisualStyles { get => visualStyles; set => Set(ref visualStyles, value); }
    public bool CursorSettings { get; set; } = true;
    public bool PersistentBitmapCache { get => persistentBitmapCache; set => Set(ref persistentBitmapCache, value); }
    public bool EfficientVideoPlayback { get; set; } = true;
    public bool AdministrativeSession { get; set; }
    public bool PublicMode
    {
        get => publicMode;
        set
        {
            // PublicMode only disables controls and shows a hint; it does not clear
            // CredentialReference or PersistentBitmapCache.
            if (!Set(ref publicMode, value)) return;
            Raise(nameof(AreCredentialControlsEnabled));
            Raise(nameof(IsBitmapCacheControlEnabled));
            Raise(nameof(PublicModeRestrictionHint));
        }
    }
    public bool AreCredentialControlsEnabled => !PublicMode;
    public bool IsBitmapCacheControlEnabled => !PublicMode;
    public string? PublicModeRestrictionHint => PublicMode
        ? "공용 모드에서는 저장 자격 증명과 영구 비트맵 캐시를 사용하지 않습니다."
        : null;
    public bool DisableConnectionSharing { get; set; }
    public string StartProgram
    {
        get => startProgram;
        set
        {
            // StartProgram feeds the RemoteApp conflict hint, so a change re-raises it.
            if (Set(ref startProgram, value ?? string.Empty)) Raise(nameof(RemoteAppStartProgramConflictHint));
        }
    }
    public bool AutoReconnect { get; set; } = true;
    public string WorkingDirectory { get; set; } = string.Empty;
    public bool ShowConnectionBar { get; set; } = true;
    public bool PinConnectionBar { get; set; } = true;
    public bool ShowConnectionBarMinimizeButton { get; set; } = true;
    public bool ShowConnectionBarRestoreButton { get; set; } = true;
    public bool ShowConnectionBarPinButton { get; set; } = true;
    public bool EnableWindowsKey
    {
        get => enableWindowsKey;
        set
        {
            if (!Set(ref enableWindowsKey, value)) return;
            Raise(nameof(IsKeyboardHookSelectionEnabled));
        }
    }
    /// <summary>
    /// Starts true, so the keyboard hook choice is enabled for a new editor.
    /// </summary>
    private bool enableWindowsKey = true;
    public bool GatewayEnabled
    {
        get => gatewayEnabled;
        set
        {
            // The endpoint is validated only for an enabled gateway without auto-detect, so
            // toggling either flag re-raises the error.
            if (!Set(ref gatewayEnabled, value)) return;
            Raise(nameof(AreGatewaySettingsEnabled));
            Raise(nameof(AreExplicitGatewaySettingsEnabled));
            Raise(nameof(GatewayEndpointError));
        }
    }
    public bool AreGatewaySettingsEnabled => GatewayEnabled;
    public bool GatewayAutoDetect
    {
        get => gatewayAutoDetect;
        set
        {
            if (!Set(ref gatewayAutoDetect, value)) return;
            Raise(nameof(AreExplicitGatewaySettingsEnabled));
            Raise(nameof(GatewayEndpointError));
        }
    }
    public bool AreExplicitGatewaySettingsEnabled => GatewayEnabled && !GatewayAutoDetect;
    public string GatewayEndpoint
    {
        get => gatewayEndpoint;
        set
        {
            if (Set(ref gatewayEndpoint, WithoutRdpScheme(value))) Raise(nameof(GatewayEndpointError));
        }
    }
    public string? GatewayEndpointError => GatewayEnabled
            && !GatewayAutoDetect
            && !RdpEndpointParser.Parse(AsRdpUri(GatewayEndpoint)).IsSuccess
        ? "Gateway 주소가 올바르지 않습니다. DNS 이름 또는 호스트[:포트] 형식으로 입력하세요."
        : null;
    public string GatewayUserNameHint { get; set; } = string.Empty;
    public GatewayAuthenticationMethod GatewayAuthentication { get; set; } = GatewayAuthenticationMethod.Password;
    public string? GatewayCredentialReference { get; set; }
    public bool HasStoredGatewayCredential => !string.IsNullOrWhiteSpace(GatewayCredentialReference);
    public string GatewayCredentialStatus => HasStoredGatewayCredential
        ? "Gateway 자격 증명 저장됨 · 값은 표시되지 않습니다."
        : "저장된 Gateway 자격 증명 없음";
    public bool GatewayBypassLocal { get; set; }
    public GatewayCredentialSource GatewayCredentialSource { get; set; }
    public bool GatewayPromptOnce { get; set; }
    public bool RequireNla { get; set; } = true;
    public bool RemoteCredentialGuard
    {
        get => remoteCredentialGuard;
        set
        {
            // Enabling both security modes is allowed here; the conflict is reported only through
            // SecurityModeError.
            if (Set(ref remoteCredentialGuard, value)) Raise(nameof(SecurityModeError));
        }
    }
    public bool RestrictedAdmin
    {
        get => restrictedAdmin;
        set
        {
            if (Set(ref restrictedAdmin, value)) Raise(nameof(SecurityModeError));
        }
    }
    public bool PromptForCredentials { get; set; }
    public bool AutoLogonWithoutNla { get; set; }
    public string? SecurityModeError => RemoteCredentialGuard && RestrictedAdmin
        ? "Remote Credential Guard와 제한 관리 모드는 동시에 사용할 수 없습니다."
        : null;
    public ServerAuthenticationFailure ServerAuthenticationFailure { get; set; } = ServerAuthenticationFailure.Warn;
    public bool RemoteAppEnabled
    {
        get => remoteAppEnabled;
        set
        {
            // Enabling RemoteApp changes whether the program and command-line errors apply and
            // whether the start-program conflict hint shows, so all three are re-raised.
            if (!Set(ref remoteAppEnabled, value)) return;
            Raise(nameof(AreRemoteAppSettingsEnabled));
            Raise(nameof(RemoteAppStartProgramConflictHint));
            Raise(nameof(RemoteAppProgramError));
            Raise(nameof(RemoteAppCommandLineSettingError));
        }
    }
    public bool AreRemoteAppSettingsEnabled => RemoteAppEnabled;
    /// <summary>
    /// Only a hint: both values remain stored.
    /// </summary>
    public string? RemoteAppStartProgramConflictHint => RemoteAppEnabled && !string.IsNullOrWhiteSpace(StartProgram)
        ? "RemoteApp와 시작 프로그램이 함께 설정되어 있습니다. 플랫폼은 RemoteApp를 우선하며 시작 프로그램은 적용하지 않습니다."
        : null;
    private string remoteAppProgram = string.Empty;
    public string RemoteAppProgram
    {
        get => remoteAppProgram;
        set
        {
            if (Set(ref remoteAppProgram, value ?? string.Empty)) Raise(nameof(RemoteAppProgramError));
        }
    }
    public string RemoteAppName { get; set; } = string.Empty;
    public string RemoteAppIcon { get; set; } = string.Empty;
    public string RemoteAppFile { get; set; } = string.Empty;
    public string RemoteAppGuid { get; set; } = string.Empty;
    public string RemoteAppCommandLine { get; set; } = string.Empty;
    public int RemoteAppCommandLineSetting
    {
        get => remoteAppCommandLineSetting;
        set
        {
            if (Set(ref remoteAppCommandLineSetting, value)) Raise(nameof(RemoteAppCommandLineSettingError));
        }
    }
    /// <summary>
    /// A blank program is an error only while RemoteApp is enabled.
    /// </summary>
    public string? RemoteAppProgramError => RemoteAppEnabled && string.IsNullOrWhiteSpace(RemoteAppProgram)
        ? "RemoteApp 프로그램은 필수입니다."
        : null;
    public string? RemoteAppCommandLineSettingError => RemoteAppEnabled && !SupportedRemoteAppCommandLineSettings.Contains(RemoteAppCommandLineSetting)
        ? "명령줄 정책은 0, 1 또는 2여야 합니다."
        : null;

    /// <summary>
    /// Compares with EqualityComparer&lt;T&gt;.Default, which for strings means an ordinal
    /// comparison, and returns whether the field changed so callers can skip dependent
    /// notifications. CallerMemberName supplies the calling property's name unless one is passed.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(propertyName);
        return true;
    }

    /// <summary>
    /// Builds an editor from a stored profile through the object initializer, so setters run in the
    /// listed order. A later assignment wins where setters clear each other: a non-empty
    /// SelectedDrives turns Drives off, and ConnectionType's preset is overwritten by the stored
    /// effect flags that follow it. Nothing is observed during this, as no handler can be attached
    /// yet. The preset index is written to the field last, using the same nearest-size rule.
    /// </summary>
    public static ProfileEditorViewModel From(ConnectionProfile profile)
    {
        var options = profile.Options;
        var display = options.Display;
        var redirection = options.Redirection;
        var experience = options.Experience;
        var session = options.Session;
        return new ProfileEditorViewModel
        {
            ProfileId = profile.ProfileId,
            ExpectedUpdatedAtUtc = profile.UpdatedAtUtc,
            DisplayName = profile.DisplayName,
            Endpoint = profile.Endpoint.CanonicalUri,
            UserNameHint = profile.UserNameHint ?? "",
            CredentialReference = profile.CredentialReference,
            WindowsManagesHostCredential = profile.CredentialReference is null && profile.WindowsManagesHostCredential,
            Width = display.Width,
            Height = display.Height,
            ColorDepth = display.ColorDepth,
            FullScreen = display.FullScreen,
            UseAllMonitors = display.UseAllMonitors,
            SpanMonitors = display.SpanMonitors,
            SelectedMonitors = string.Join(',', display.SelectedMonitors),
            SingleMonitorInWindowedMode = display.SingleMonitorInWindowedMode,
            MaximizeToCurrentDisplays = display.MaximizeToCurrentDisplays,
            KeyboardHook = display.KeyboardHook,
            DynamicResolution = display.DynamicResolution,
            Clipboard = redirection.Clipboard,
            AudioPlaybackMode = redirection.AudioPlaybackMode,
            AudioCaptureMode = redirection.AudioCaptureMode,
            Printers = redirection.Printers,
            SmartCards = redirection.SmartCards,
            Drives = redirection.Drives,
            RedirectDynamicDrives = redirection.RedirectDynamicDrives,
            SelectedDrives = string.Join(';', redirection.SelectedDrives),
            ComPorts = redirection.ComPorts,
            Location = redirection.Location,
            PlugAndPlayDevices = redirection.SupportedPlugAndPlayDevices,
            RedirectDynamicDevices = redirection.RedirectDynamicDevices,
            SelectedDevices = string.Join(';', redirection.SelectedDevices),
            Cameras = string.Join(';', redirection.Cameras),
            EncodeRedirectedVideo = redirection.EncodeRedirectedVideo,
            VideoCaptureEncodingQuality = redirection.VideoCaptureEncodingQuality,
            UsbDevices = string.Join(';', redirection.UsbDevices),
            WebAuthn = redirection.WebAuthn,
            VirtualChannels = string.Join(',', redirection.VirtualChannels),
            ConnectionType = experience.ConnectionType,
            DetectBandwidthAutomatically = experience.DetectBandwidthAutomatically,
            Compression = experience.Compression,
            DesktopWallpaper = experience.DesktopWallpaper,
            FontSmoothing = experience.FontSmoothing,
            DesktopComposition = experience.DesktopComposition,
            ShowWindowContentsWhileDragging = experience.ShowWindowContentsWhileDragging,
            MenuAnimations = experience.MenuAnimations,
            VisualStyles = experience.VisualStyles,
            CursorSettings = experience.CursorSettings,
            PersistentBitmapCache = experience.PersistentBitmapCache,
            EfficientVideoPlayback = experience.EfficientVideoPlayback,
            AdministrativeSession = session.AdministrativeSession,
            PublicMode = session.PublicMode,
            DisableConnectionSharing = session.DisableConnectionSharing,
            AutoReconnect = session.AutoReconnect,
            StartProgram = session.StartProgram ?? "",
            WorkingDirectory = session.WorkingDirectory ?? "",
            ShowConnectionBar = session.ShowConnectionBar,
            PinConnectionBar = session.PinConnectionBar,
            ShowConnectionBarMinimizeButton = session.ShowConnectionBarMinimizeButton,
            ShowConnectionBarRestoreButton = session.ShowConnectionBarRestoreButton,
            ShowConnectionBarPinButton = session.ShowConnectionBarPinButton,
            EnableWindowsKey = session.EnableWindowsKey,
            RequireNla = options.Security.RequireNetworkLevelAuthentication,
            Domain = options.Security.Domain ?? "",
            EnableRdsAadAuthentication = options.Security.EnableRdsAadAuthentication,
            KdcProxyName = options.Security.KdcProxyName ?? "",
            RemoteCredentialGuard = options.Security.EnableRemoteCredentialGuard,
            RestrictedAdmin = options.Security.EnableRestrictedAdmin,
            PromptForCredentials = options.Security.PromptForCredentials,
            AutoLogonWithoutNla = options.Security.AutoLogonWithoutNla,
            ServerAuthenticationFailure = options.Security.ServerAuthenticationFailure,
            GatewayEnabled = options.Gateway is not null,
            GatewayAutoDetect = options.Gateway?.AutoDetect ?? false,
            GatewayEndpoint = options.Gateway?.Endpoint?.CanonicalUri ?? "",
            GatewayUserNameHint = options.Gateway?.UserNameHint ?? "",
            GatewayCredentialReference = options.Gateway?.CredentialReference,
            GatewayBypassLocal = options.Gateway?.BypassForLocalAddresses ?? false,
            GatewayAuthentication = options.Gateway?.AuthenticationMethod ?? GatewayAuthenticationMethod.Password,
            GatewayCredentialSource = options.Gateway?.CredentialSource ?? GatewayCredentialSource.SmartCard,
            GatewayPromptOnce = options.Gateway?.PromptCredentialOnce ?? false,
            RemoteAppEnabled = options.RemoteApplication is not null,
            RemoteAppProgram = options.RemoteApplication?.Program ?? "",
            RemoteAppName = options.RemoteApplication?.Name ?? "",
            RemoteAppIcon = options.RemoteApplication?.Icon ?? "",
            RemoteAppFile = options.RemoteApplication?.File ?? "",
            RemoteAppGuid = options.RemoteApplication?.Guid ?? "",
            RemoteAppCommandLine = options.RemoteApplication?.CommandLine ?? "",
            RemoteAppCommandLineSetting = options.RemoteApplication?.CommandLineSetting ?? 0,
            displayPreset = display.FullScreen ? DisplayPresetSizes.Count : Enumerable.Range(0, DisplayPresetSizes.Count)
                .MinBy(index => Math.Abs(DisplayPresetSizes[index].Width - display.Width) + Math.Abs(DisplayPresetSizes[index].Height - display.Height))
        };
    }
    internal static string AsRdpUri(string value) => "rdp://" + WithoutRdpScheme(value);
    private static string WithoutRdpScheme(string? value)
    {
        // The prefix check ignores case, while the remainder keeps its original casing; null
        // becomes empty.
        var prefix = (value ?? "").StartsWith("rdp://", StringComparison.OrdinalIgnoreCase) ? "rdp://" : "";
        return prefix.Length == 0 ? value ?? "" : value![prefix.Length..];
    }

    /// <summary>
    /// Each index is a DisplayPreset value, and Count is the extra full-screen index.
    /// </summary>
    private static readonly IReadOnlyList<(int Width, int Height)> DisplayPresetSizes =
    [
        (800, 600),
        (1024, 768),
        (1280, 720),
        (1366, 768),
        (1600, 900),
        (1920, 1080)
    ];

    private static bool ValidDelimited(string? text, char separator, int maximumCount, int maximumLength)
        => TryDelimited(text, separator, maximumCount, maximumLength, out _);
    /// <summary>
    /// Blank text is valid and yields an empty list. Entries are split, trimmed and empty ones
    /// dropped, so "a;;b ;" yields "a" and "b". An over-long entry or one with a control character
    /// fails at once; the count limit is checked only after every entry passes.
    /// </summary>
    internal static bool TryDelimited(string? text, char separator, int maximumCount, int maximumLength, out SettingList<string> values)
    {
        values = [];
        if (string.IsNullOrWhiteSpace(text)) return true;
        foreach (var value in text.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (value.Length == 0 || value.Length > maximumLength || value.Any(char.IsControl)) return false;
            values.Add(value);
        }

        return values.Count <= maximumCount;
    }

    /// <summary>
    /// Runs after ConnectionType is stored. Each effect is switched on by comparing the enum's
    /// underlying value with a threshold, and the values are assigned through the setters so the
    /// bound controls update.
    /// </summary>
    private void ApplyExperiencePreset(ConnectionType value)
    {
        // Automatic only re-enables bandwidth detection and leaves the effect flags as they are.
        if (value == ConnectionType.Automatic)
        {
            DetectBandwidthAutomatically = true;
            return;
        }
        DetectBandwidthAutomatically = false;
        // Themes turn on from LowSpeedBroadband up, wallpaper and composition from Lan up, and
        // dragging, menu animations and cursor settings from Wan up. Font smoothing is always off
        // and the bitmap cache always on.
        bool theme = value >= ConnectionType.LowSpeedBroadband;
        bool wallpaper = value >= ConnectionType.Lan;
        bool animations = value >= ConnectionType.Wan;
        DesktopWallpaper = wallpaper;
        FontSmoothing = false;
        DesktopComposition = wallpaper;
        ShowWindowContentsWhileDragging = animations;
        MenuAnimations = animations;
        VisualStyles = theme;
        CursorSettings = animations;
        PersistentBitmapCache = true;
    }

    private void SyncDisplayPresetIndicator()
    {
        // Skipped while DisplayPreset applies a preset, so the chosen index stands even if the
        // size is an exact match for another.
        if (applyingDisplayPreset) return;
        // Nearest preset by the sum of width and height differences: 1300×740 is 40 from 1280×720
        // and 94 from 1366×768, so index 2.
        int calculated = FullScreen ? DisplayPresetSizes.Count : Enumerable.Range(0, DisplayPresetSizes.Count)
            .MinBy(index => Math.Abs(DisplayPresetSizes[index].Width - Width) + Math.Abs(DisplayPresetSizes[index].Height - Height));
        // Writes the field with the property's name, so the DisplayPreset setter, which would
        // re-apply sizes, is bypassed while bindings still see the change.
        if (Set(ref displayPreset, calculated, nameof(DisplayPreset))) Raise(nameof(DisplayPresetLabel));
    }

    /// <summary>
    /// Every property computed from FullScreen, UseAllMonitors or SpanMonitors is raised together
    /// after any of them changes.
    /// </summary>
    private void RaiseMonitorState()
    {
        Raise(nameof(CanUseAllMonitors));
        Raise(nameof(CanSpanMonitors));
        Raise(nameof(CanEditSelectedMonitors));
        Raise(nameof(CanUseMultiMonitorWindowOptions));
        Raise(nameof(MonitorSelectionHint));
    }

    /// <summary>
    /// Writes the fields directly and raises only for options that were actually on.
    /// </summary>
    private void ClearMultiMonitorWindowOptions()
    {
        if (singleMonitorInWindowedMode)
        {
            singleMonitorInWindowedMode = false;
            Raise(nameof(SingleMonitorInWindowedMode));
        }
        if (maximizeToCurrentDisplays)
        {
            maximizeToCurrentDisplays = false;
            Raise(nameof(MaximizeToCurrentDisplays));
        }
    }
    /// <summary>
    /// Replaces the identity and credential data on an existing editor. The host flag is kept only
    /// when no reference is given, and the two credential status properties are raised because
    /// these auto-properties raise nothing themselves.
    /// </summary>
    public void BindIdentity(Guid? profileId, string? credentialReference, DateTimeOffset? expectedUpdatedAtUtc,
        bool windowsManagesHostCredential = false)
    {
        ProfileId = profileId;
        CredentialReference = credentialReference;
        WindowsManagesHostCredential = credentialReference is null && windowsManagesHostCredential;
        ExpectedUpdatedAtUtc = expectedUpdatedAtUtc;
        Raise(nameof(HasStoredCredential));
        Raise(nameof(HostCredentialStatus));
    }
    /// <summary>
    /// A monitor choice made outside the form is stored as a full-screen layout over exactly those
    /// monitors, the same shape a saved choice takes.
    /// </summary>
    public void ApplyMonitorSelection(IEnumerable<int> monitorIds)
    {
        // The mode flags are set first and the list last, so no later mode setter clears it; ids 1
        // and 3 become "1,3".
        FullScreen = true;
        SpanMonitors = false;
        UseAllMonitors = true;
        SelectedMonitors = string.Join(',', monitorIds);
    }
    /// <summary>
    /// Creates a new event-args object per call and does nothing when no handler is attached.
    /// </summary>
    private void Raise([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new(propertyName));
}
