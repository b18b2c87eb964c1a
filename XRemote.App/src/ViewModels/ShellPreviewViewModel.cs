/*
 * Exposes fixed property values and command objects for a shell view to bind to, so it can render
 * without any connection, profile store or credential access. The class does not implement
 * INotifyPropertyChanged, so setting an auto-property updates later reads but never refreshes an
 * existing binding. A few computed flags combine AreOptionsVisible and IsSessionActive. Every
 * command property returns one shared instance that accepts and ignores every call.
 */
using System.Windows.Input;
using XRemote.Abstractions;

namespace XRemote.App.ViewModels;

/// <summary>
/// Lightweight non-connecting shell used by Avalonia previewer.
/// </summary>
public sealed class ShellPreviewViewModel
{
    /// <summary>
    /// A single static instance serves every command. CanExecute always returns true, so bound
    /// buttons stay enabled, and Execute has no effect.
    /// </summary>
    private static readonly ICommand PreviewCommand = new NoOpCommand();

    private sealed class NoOpCommand : ICommand
    {
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) { }
        /// <summary>
        /// The accessors discard subscribers because the executable state never changes, so the
        /// command keeps no references to handlers.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
    }
    /// <summary>
    /// Counts, summaries and flags here are constants rather than values derived from Message.
    /// Editing Message leaves CharacterCountText and the other computed texts unchanged.
    /// </summary>
    public sealed class PreviewFeedbackViewModel
    {
        public bool IsVisible { get; set; }
        public string CharacterCountText => "31 / 10,000";
        public string Message { get; set; } = "연결 화면 사용 중 개선되었으면 하는 점을 적습니다.";
        public bool IncludeDiagnosticLog { get; set; }
        public bool IsConfigured => true;
        public bool IsSending => false;
        public string AttachmentSummary => "session-preview.xlogb · 12.4 KB";
        public string StatusMessage => "";
        public bool HasReceipt => false;
        public string ReceiptId => "";
        public bool HasImages => false;
        public string ImageSummary => "선택한 이미지 없음";
        public ICommand OpenCommand => PreviewCommand;
        public ICommand SelectImagesCommand => PreviewCommand;
        public ICommand ClearImagesCommand => PreviewCommand;
        public ICommand SendCommand => PreviewCommand;
        public ICommand CancelCommand => PreviewCommand;
        public ICommand CopyReceiptCommand => PreviewCommand;
    }

    public ProfileEditorViewModel Editor { get; } = new();
    /// <summary>
    /// The empty list, the null SelectedProfile and HasNoSelectedProfile being true agree with each
    /// other, so the view shows its no-selection state.
    /// </summary>
    public IReadOnlyList<object> Profiles { get; } = Array.Empty<object>();
    public object? SelectedProfile => null;
    public bool HasNoSelectedProfile => true;
    public string SearchText { get; set; } = "";
    public ProfileSortMode SortMode { get; set; }
    /// <summary>
    /// Enum.GetValues&lt;T&gt;() returns every declared member in order of underlying value. Each
    /// such list therefore offers all options of its enum, and the same holds for the lists further
    /// down.
    /// </summary>
    public IReadOnlyList<ProfileSortMode> SortModes { get; } = Enum.GetValues<ProfileSortMode>();
    public bool RecentOnly { get; set; }

    public string DisplayName { get; set; } = "새 원격 데스크톱";
    public string EndpointInput { get; set; } = "192.168.31.42:3389";
    public string UserNameHint { get; set; } = "MicrosoftAccount\\sampleuser";
    public string CompactUserNameText => UserNameHint;
    public IReadOnlyList<string> RecentEndpoints { get; } = new[] { "192.168.31.42:3389", "office.example.com" };

    public bool HasStoredCredential => true;
    /// <summary>
    /// This is computed as the inverse of HasStoredCredential, which makes it false here.
    /// </summary>
    public bool HasNoStoredCredential => !HasStoredCredential;
    public string ConnectionState => "연결 준비";
    public string SessionStatusSummary => "연결 준비";
    public bool HasNoticeMessage => false;
    public string NoticeMessage => "";
    public string ValidationSummary { get; set; } = "입력 오류 없음";
    public bool HasValidationMessage { get; set; } = false;
    public bool IsBusy => false;
    public bool IsCredentialPromptSupported => true;
    /// <summary>
    /// AreOptionsVisible is the input for AreOptionsCollapsed and OptionsButtonText. Both are
    /// recomputed on each read: true gives collapsed false, and false gives collapsed true and the
    /// other button text.
    /// </summary>
    public bool AreOptionsVisible { get; set; } = true;
    public bool AreOptionsCollapsed => !AreOptionsVisible;
    public string OptionsButtonText => AreOptionsVisible ? "옵션 숨기기" : "옵션 표시";
    public bool IsHelpVisible => false;
    public IReadOnlyList<KeyboardHookMode> KeyboardHookModes { get; } = Enum.GetValues<KeyboardHookMode>();
    public IReadOnlyList<AudioPlaybackMode> AudioPlaybackModes { get; } = Enum.GetValues<AudioPlaybackMode>();
    public IReadOnlyList<AudioCaptureMode> AudioCaptureModes { get; } = Enum.GetValues<AudioCaptureMode>();
    public IReadOnlyList<VideoCaptureEncodingQuality> VideoCaptureEncodingQualities { get; } = Enum.GetValues<VideoCaptureEncodingQuality>();
    public IReadOnlyList<ConnectionType> ConnectionTypes { get; } = Enum.GetValues<ConnectionType>();
    public IReadOnlyList<GatewayAuthenticationMethod> GatewayAuthenticationMethods { get; } = Enum.GetValues<GatewayAuthenticationMethod>();
    public IReadOnlyList<GatewayCredentialSource> GatewayCredentialSources { get; } = Enum.GetValues<GatewayCredentialSource>();
    public IReadOnlyList<ServerAuthenticationFailure> ServerAuthenticationFailures { get; } = Enum.GetValues<ServerAuthenticationFailure>();
    public string VersionDisplay => "xRemote 0.1.43";
    public string UpdateStatusMessage => "업데이트 다운로드 중 68%";
    /// <summary>
    /// The title embeds UpdateStatusMessage, so the two always show the same update text.
    /// </summary>
    public string WindowTitle => $"원격 데스크톱 연결 · {UpdateStatusMessage}";
    public int UpdateProgress => 68;
    public bool IsUpdateProgressIndeterminate => false;
    public bool IsUpdateStatusVisible => true;
    public int SelectedSettingsTabIndex { get; set; } = 0;
    public string CurrentDisplaySizeLabel => "현재 화면 1920 × 1080";
    public bool IsConnectionPending => false;
    public bool IsSessionActive { get; set; } = false;
    /// <summary>
    /// IsSessionIdle and IsSessionChromeVisible both invert IsSessionActive, so they are both true
    /// by default.
    /// </summary>
    public bool IsSessionIdle => !IsSessionActive;
    public bool IsSessionSurfaceVisible => false;
    public bool IsSessionChromeVisible => !IsSessionActive;
    /// <summary>
    /// With the defaults, AreOptionsVisible is true, so AreOptionsCollapsed is false, and both this
    /// flag and IsIdlePlaceholderVisible are false. Setting AreOptionsVisible to false while
    /// IsSessionActive stays false makes both of them true.
    /// </summary>
    public bool IsCompactConnectionHeaderVisible => AreOptionsCollapsed && IsSessionChromeVisible;
    public bool IsIdlePlaceholderVisible => AreOptionsCollapsed && IsSessionIdle && IsSessionChromeVisible;
    public bool IsSessionNavigationVisible { get; set; }
    /// <summary>
    /// The list's single null entry equals the default CapabilityFilter, so a selector bound to
    /// both starts with a matching item selected.
    /// </summary>
    public IReadOnlyList<object> CapabilityFilters { get; } = new[] { (object?)null };
    public object? CapabilityFilter { get; set; }
    public string CapabilitySearch { get; set; } = "";
    public string CapabilityEnvironment => "Windows · Preview · Microsoft RDP Control";
    public IReadOnlyList<object> CapabilityItems { get; } = Array.Empty<object>();
    public PreviewFeedbackViewModel Feedback { get; } = new();
    public IReadOnlyList<object> AvailableDrives { get; } = Array.Empty<object>();
    public object? SessionSurface => null;
    /// <summary>
    /// Three monitors are listed and only the first two have IsSelected set. Each receives an empty
    /// callback, so changing a selection triggers nothing.
    /// </summary>
    public IReadOnlyList<MonitorItemViewModel> AvailableMonitors { get; } =
    [
        new MonitorItemViewModel(new MonitorGeometry(0, 0, 0, 1920, 1080, true, "주 모니터"), () => { }) { IsSelected = true },
        new MonitorItemViewModel(new MonitorGeometry(1, 1920, 0, 3840, 1080, false, "보조 모니터"), () => { }) { IsSelected = true },
        new MonitorItemViewModel(new MonitorGeometry(2, -1280, 0, 0, 1024, false, "세로 모니터"), () => { })
    ];
    /// <summary>
    /// This is true because the list holds three entries. MonitorSelectionSummary beside it is a
    /// fixed string and is not derived from the list or from which entries are selected.
    /// </summary>
    public bool HasMultipleMonitors => AvailableMonitors.Count > 1;
    public string MonitorSelectionSummary => "모니터 2대 사용 · 원격 화면 3840 × 1080 · 주 모니터 0번";

    /// <summary>
    /// Every command below returns the same shared PreviewCommand instance, so all of them are
    /// enabled and none does anything.
    /// </summary>
    public ICommand ConnectCommand => PreviewCommand;
    public ICommand RemoveRecentEndpointCommand => PreviewCommand;
    public ICommand DisconnectCommand => PreviewCommand;
    public ICommand SaveProfileCommand => PreviewCommand;
    public ICommand NewProfileCommand => PreviewCommand;
    public ICommand EditProfileCommand => PreviewCommand;
    public ICommand DuplicateProfileCommand => PreviewCommand;
    public ICommand DeleteProfileCommand => PreviewCommand;
    public ICommand ImportRdpCommand => PreviewCommand;
    public ICommand ExportRdpCommand => PreviewCommand;
    public ICommand RequestCredentialCommand => PreviewCommand;
    public ICommand RequestGatewayCredentialCommand => PreviewCommand;
    public ICommand DeleteCredentialCommand => PreviewCommand;
    public ICommand ResetSignInCommand => PreviewCommand;
    public ICommand DeleteGatewayCredentialCommand => PreviewCommand;
    public ICommand ToggleFullScreenCommand => PreviewCommand;
    public ICommand ToggleSessionNavigationCommand => PreviewCommand;
    public ICommand CancelOperationCommand => PreviewCommand;
    public ICommand ExportCapabilityReportCommand => PreviewCommand;
    public ICommand ExportDiagnosticBundleCommand => PreviewCommand;
    public ICommand ToggleOptionsCommand => PreviewCommand;
    public ICommand ToggleHelpCommand => PreviewCommand;
    public ICommand ApplyCurrentDisplaySizeCommand => PreviewCommand;
}
