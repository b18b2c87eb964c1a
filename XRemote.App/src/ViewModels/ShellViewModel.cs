/*
 * Holds the bindable state of the remote desktop shell window: the stored profile list and the
 * editor, session and connection flags, the monitor choice for full-screen spans, update status
 * and option visibility. Each settable property raises PropertyChanged, and derived flags are
 * re-raised whenever the values they read change. A monitor change moves through three steps.
 * ToggleSessionMonitor records the ids in use, builds and validates a new selection into
 * pendingMonitorIds, and queues a background save on the attempt's profile.
 * ApplyPendingMonitorsAsync then stores the choice or writes it into the editor draft, and
 * reconnects. The IsFullScreen setter ends either the connect hold or a one-monitor span,
 * depending on the direction of the change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.Core;

namespace XRemote.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Kept as a public constant so the same notice text can be referenced from outside this class.
    /// </summary>
    public const string CertificateWarningDeclinedNotice = "원격 컴퓨터 ID 경고에서 연결하지 않음을 선택했습니다. 연결하려면 '예'를 누르세요. '다시 묻지 않음'은 '예'를 누를 때만 저장됩니다.";

    private readonly IProfileStore store;
    private readonly IUiDispatcher ui;
    private readonly IPlatformSessionSurface surface;
    private readonly IProfileFilePicker files;
    private readonly IUserConfirmation confirmation;
    private readonly IPlatformCredentialPrompt credentials;
    private readonly IDiagnosticBundleProvider diagnostics;
    private readonly ILocalDriveInventory localDrives;
    private readonly IConnectionDraftStore draftStore;
    private readonly SemaphoreSlim draftGate;
    private readonly CancellationTokenSource lifetime;
    /// <summary>
    /// The stored profiles. The monitor-save paths read this list inside a lock on profilesGate.
    /// </summary>
    private readonly List<ConnectionProfile> all;
    public bool SkipDraftRestore { get; set; }
    private readonly Dictionary<Guid, IReadOnlyList<RdpFileEntry>> unknownRdpEntries;
    private readonly TimeProvider timeProvider;
    private readonly IConnectionErrorPresenter errors;
    private readonly IMonitorInventory monitors;
    public ObservableCollection<ProfileItemViewModel> Profiles { get; }
    public FeedbackViewModel Feedback { get; }
    public bool IsFeedbackVisible => Feedback.IsVisible;
    public ObservableCollection<PlatformCapabilityItem> CapabilityItems { get; }
    public ObservableCollection<LocalDriveItemViewModel> AvailableDrives { get; }
    public ObservableCollection<MonitorItemViewModel> AvailableMonitors { get; }
    private readonly List<string> recentComputers;
    bool syncingEditorIdentity;
    string inheritedDisplayName;
    /// <summary>
    /// Explicit monitor ids of the current span. When it is empty the session runs on the window's
    /// own monitor, and the overlay and toggle code fall back to the current monitor id.
    /// </summary>
    int[] sessionMonitorIds;
    string monitorToggleNotice;
    private string? certificateNotice;
    private bool syncingMonitorSelection;
    private DisplayOptions? activeDisplayOptions;
    private readonly SemaphoreSlim monitorRefreshGate;
    private bool disconnectRequestedByUser;
    private ProfileItemViewModel? selected;
    private ProfileEditorViewModel editor;
    private string search;
    private ProfileSortMode sortMode;
    private bool recentOnly;
    private string state;
    private string? error;
    private string? notice;
    private bool busy;
    private bool fullScreen;
    private int disposed;
    private string capabilitySearch;
    private PlatformCapabilityDisposition? capabilityFilter;
    private bool optionsVisible;
    private bool helpVisible;
    private bool sessionNavigationVisible;
    private bool fullScreenOnLogin;
    private int selectedSettingsTabIndex;
    private int validationFocusVersion;
    private string? validationFocusTarget;
    private string updateStatusMessage;
    private int? updateProgress;
    private bool updateStatusVisible;
    private int currentDisplayWidth;
    private int currentDisplayHeight;
    private PlatformCapabilityReport capabilityReport;
    private readonly bool previousRunCrashed;
    private readonly object recentGate;
    private CancellationTokenSource? connectionCancellation;
    private bool reconnecting;
    private bool sessionActive;
    private Guid? activeProfileId;
    private bool syncingDriveSelection;
    private CancellationTokenSource? draftDelayCancellation;
    private long draftRevision;
    private bool draftReady;
    private string monitorSelectionSummary;
    /// <summary>
    /// Selection built by toggles but not yet applied by a reconnect. It is null while nothing has
    /// been chosen.
    /// </summary>
    private int[]? pendingMonitorIds;
    /// <summary>
    /// Ids the running session is recorded as using. HasPendingMonitorChange compares this with
    /// pendingMonitorIds, and ReleaseSingleMonitorSpan clears it.
    /// </summary>
    private int[]? monitorIdsInUse;
    /// <summary>
    /// Latest background save started by QueueMonitorSelectionSave. Each queued save replaces this
    /// reference.
    /// </summary>
    private Task? monitorSaveTask;
    private readonly SemaphoreSlim monitorSaveGate;
    /// <summary>
    /// Most recent ids to store. It is written with Interlocked.Exchange, so a later toggle
    /// overwrites any earlier request.
    /// </summary>
    private int[]? monitorSaveRequest;
    private MonitorSelectionBounds? fullScreenSpanBounds;
    private IReadOnlyList<string> recentEndpoints;
    private bool fullScreenHeldForConnect;
    private const int MaximumDesktopDimension = 8192;
    /// <summary>
    /// Lock object for reads of the profile list in ApplyPendingMonitorsAsync and
    /// QueueMonitorSelectionSave.
    /// </summary>
    private readonly object profilesGate;
    private string? sessionEndpointUri;
    private IReadOnlySet<string> connectedEndpoints;
    private string? sessionTabTitle;
    private string? sessionHost;
    private int editorRevision;
    private (ProfileEditorViewModel Editor, int Revision, bool Valid)? editorConnectValidity;
    private AsyncDelegateCommand[] refreshableCommands;
    /// <summary>
    /// Profile of the current connect attempt. A monitor choice is stored only while the profile
    /// list still holds this profile's id.
    /// </summary>
    private ConnectionProfile? attemptProfile;
    private bool attemptLoggedIn;
    private bool attemptCertificateWarningDismissed;
    private bool credentialRetryPending;
    public bool HasMultipleMonitors => AvailableMonitors.Count > 1;
    public string MonitorSelectionSummary => monitorSelectionSummary;
    /// <summary>
    /// Returns the backing array as a read-only list. ToggleSessionMonitor raises a change for it
    /// after every accepted toggle.
    /// </summary>
    public IReadOnlyList<int> SessionMonitorIds => sessionMonitorIds;

    /// <summary>
    /// Presents the monitor chooser only while a full-screen session is active and at least two
    /// monitors are available.
    /// </summary>
    public bool CanToggleSessionMonitors => IsSessionActive && IsFullScreen && AvailableMonitors.Count > 1;

    /// <summary>
    /// The monitor ids the toolbar overlay should mark: the pending choice if there is one, otherwise the
    /// session's span ids, otherwise the current monitor. When none of these is known the list is empty.
    /// </summary>
    public IReadOnlyList<int> MonitorIdsForOverlay(int? currentMonitorId)
    {
        // A pending choice always wins. Example: with no pending choice, no span ids and a current
        // monitor of 2, the result is [2]. With no current monitor as well, the result is empty.
        // With a pending choice of [0,1], the result is [0,1] whatever the span holds.
        int[]? ids = pendingMonitorIds ?? (sessionMonitorIds.Length == 0
            ? currentMonitorId is int current ? [current] : Array.Empty<int>()
            : sessionMonitorIds);
        return ids ?? [];
    }

    public string? MonitorToggleNotice
    {
        get => monitorToggleNotice;
        // Raises a change only when the text actually changes, so repeated identical notices do
        // not notify.
        private set { if (monitorToggleNotice != value) { monitorToggleNotice = value; OnPropertyChanged(nameof(MonitorToggleNotice)); } }
    }

    /// <summary>
    /// Toggles one monitor for the <b>next connect</b>. It never tears down the active session — the
    /// caller does that through <see cref="ApplyPendingMonitorsAsync"/>. Returns null on success or when
    /// the toggle does not apply, or a user-facing reason it was refused.
    /// </summary>
    public string? ToggleSessionMonitor(int monitorId, int? currentMonitorId = null)
    {
        // Outside a full-screen session, or with fewer than two monitors, the toggle is ignored
        // without a message.
        if (!CanToggleSessionMonitors)
        {
            return null;
        }

        // A snapshot of the current geometry is taken. An id that matches no listed monitor is
        // ignored without a message.
        MonitorGeometry[] geometry = AvailableMonitors.Select(monitor => monitor.Monitor).ToArray();
        if (geometry.All(monitor => monitor.Id != monitorId))
        {
            return null;
        }

        // Records the ids the running session actually uses; later toggles compare against this to
        // decide whether anything is pending. A span's ids are recorded once per span. With no span
        // ids the session is on the window's monitor, which moves with 창 모드 and tab switches, so
        // it is taken again from each toggle; with no known current monitor it is null and the
        // toggle is refused below unless a choice is pending.
        monitorIdsInUse = sessionMonitorIds.Length == 0
            ? currentMonitorId is int current ? [current] : null
            : monitorIdsInUse ?? sessionMonitorIds;
        // A pending choice takes precedence over the ids in use. Example: span ids [0,1] with
        // nothing pending give a baseline of [0,1].
        int[]? baseline = pendingMonitorIds ?? monitorIdsInUse;
        // Without a baseline there is nothing to toggle against, so the user is told to pick
        // monitors in the connection options instead.
        if (baseline is null || baseline.Length == 0)
        {
            return "지금 쓰는 모니터를 확인하지 못했습니다. 연결 옵션의 다중 모니터에서 고르세요.";
        }

        // Removal keeps the order; an added id is appended and then sorted. Example: with baseline
        // [0,2], toggling 2 gives [0], and toggling 1 gives [0,1,2].
        int[] selected = baseline.Contains(monitorId)
            ? baseline.Where(id => id != monitorId).ToArray()
            : baseline.Append(monitorId).OrderBy(id => id).ToArray();
        // Removing the last remaining id would leave nothing to show the remote desktop on, so the
        // toggle is refused.
        if (selected.Length == 0)
        {
            return "원격에 쓸 모니터를 하나 이상 남겨야 합니다.";
        }

        // Any validation failure is reported with the same adjacency message, whatever the actual
        // reason was.
        if (!MonitorSelection.Validate(geometry, selected).IsSuccess)
        {
            return "서로 맞닿은 모니터만 함께 쓸 수 있습니다.";
        }

        // State is committed only after every check passes. A refused toggle leaves
        // pendingMonitorIds as it was.
        pendingMonitorIds = selected;
        OnPropertyChanged(nameof(SessionMonitorIds));
        OnPropertyChanged(nameof(HasPendingMonitorChange));
        // The save is queued before the notice is built, because the notice wording depends on
        // whether the selection could be stored.
        bool stored = QueueMonitorSelectionSave(selected);
        // Toggling back to the ids in use clears the notice. Example: with [0,1] in use, toggling
        // 2 twice ends at [0,1], so no change is pending. The save of [0,1] is still queued.
        MonitorToggleNotice = !HasPendingMonitorChange
            ? null
            : stored
                ? $"모니터 {MonitorNumbers(selected)} 사용으로 저장했습니다. '적용'을 누르면 다시 연결해 바꿉니다."
                : $"모니터 {MonitorNumbers(selected)}을(를) 골랐습니다. '적용'을 누르면 다시 연결해 바꿉니다(저장된 연결이 아니어서 다음 연결에는 남지 않습니다).";
        // Success also returns null. The outcome reaches the user through MonitorToggleNotice
        // rather than through the return value.
        return null;
    }

    /// <summary>True when the chosen ids differ from the ids in use.</summary>
    public bool HasPendingMonitorChange =>
        pendingMonitorIds is int[] requested && monitorIdsInUse is int[] applied && !requested.SequenceEqual(applied);

    /// <summary>
    /// Stores the chosen monitors on the profile and reconnects, so the span comes up on the chosen ids.
    /// </summary>
    public async Task ApplyPendingMonitorsAsync()
    {
        // Returns early when nothing differs from the ids in use, or while another operation holds
        // IsBusy.
        if (!HasPendingMonitorChange || pendingMonitorIds is not int[] ids || IsBusy)
        {
            return;
        }

        // Only a profile from the current attempt that the list holds can receive the stored
        // selection; an unsaved endpoint is not in it.
        Guid? stored;
        // The profile list is read under the lock so the lookup sees a consistent list.
        lock (profilesGate)
        {
            // The result is null when there is no attempt profile or when the list no longer holds
            // it.
            stored = all.FirstOrDefault(x => x.ProfileId == attemptProfile?.ProfileId)?.ProfileId;
        }
        bool storedChanged = false;
        if (stored is not null)
        {
            // ConfigureAwait(true) resumes on the captured context, which the editor and reconnect
            // steps below rely on.
            await SaveMonitorSelectionAsync(stored.Value).ConfigureAwait(true);
            storedChanged = true;
        }
        // The selection was not stored — a draft-only pick on an unsaved endpoint — so it reaches the
        // connection through the editor draft instead. The connect below always reads the editor draft
        // and never re-reads the store.
        if (!storedChanged)
        {
            // The ids are written into the editor so that the form-based reconnect picks them up.
            Editor.ApplyMonitorSelection(ids);
        }

        // Cleared so that the reconnect starts with no user disconnect request recorded.
        disconnectRequestedByUser = false;
        // No token is passed, so this reconnect cannot be cancelled through the caller.
        await ReconnectFromFormAsync(CancellationToken.None);
    }

    /// <summary>
    /// Comma-separated 1-based monitor numbers.
    /// </summary>
    internal static string MonitorNumbers(IEnumerable<int> ids) =>
        string.Join(", ", ids.Select(id => id + 1));

    /// <summary>
    /// Stores a toggled selection in the background on the attempt's profile. Returns false when the
    /// selection is not stored at all — no attempt profile, or one the store no longer holds.
    /// </summary>
    private bool QueueMonitorSelectionSave(int[] ids)
    {
        // The field is read once, so the membership check and the save both use the same profile
        // even if the attempt changes in between.
        ConnectionProfile? attempted = attemptProfile;
        if (attempted is null)
        {
            return false;
        }

        lock (profilesGate)
        {
            // Ids are not stored for a profile that has been removed from the list.
            if (!all.Any(x => x.ProfileId == attempted.ProfileId))
            {
                return false;
            }
        }

        // The ids are published before the save starts, so the save can find the newest request.
        Interlocked.Exchange(ref monitorSaveRequest, ids);
        // The save is not awaited. Toggling returns at once, and the task reference is only kept
        // in a field.
        monitorSaveTask = SaveMonitorSelectionAsync(attempted.ProfileId);
        return true;
    }

    /// <summary>
    /// A full-screen span's explicit ids: empty unless full screen spans, spanning is allowed, and the
    /// selection is valid.
    /// </summary>
    private static int[] ResolveSpanMonitorIds(
        DisplayOptions display,
        IReadOnlyList<MonitorGeometry> available)
    {
        // Without full screen with spanning, or without any known monitors, there is no explicit
        // span.
        if (!display.FullScreen || !display.UseAllMonitors || available.Count == 0)
        {
            return Array.Empty<int>();
        }

        // An empty explicit selection means every available monitor.
        int[] selected = display.SelectedMonitors.Count > 0
            ? display.SelectedMonitors.ToArray()
            : available.Select(monitor => monitor.Id).ToArray();
        // An explicit selection may hold a single monitor; spanning every monitor needs at least two.
        int minimum = display.SelectedMonitors.Count > 0 ? 1 : 2;
        // Example: an explicit [1] passes the minimum of 1. Spanning all monitors when only one is
        // available gives a length of 1, which is below 2, so the result is empty.
        if (selected.Length < minimum || !MonitorSelection.Validate(available, selected).IsSuccess)
        {
            // The selection cannot be honored → fall back to a plain full-screen session rather than
            // failing the whole connect.
            return Array.Empty<int>();
        }

        // Sorted ascending, the same as toggled selections, so that SequenceEqual comparisons do
        // not depend on the order of the ids.
        return selected.OrderBy(id => id).ToArray();
    }
    public MonitorSelectionBounds? FullScreenSpanBounds
    {
        get => fullScreenSpanBounds;
        private set
        {
            // Subscribers are notified only on an actual change, including a change to or from
            // null.
            if (fullScreenSpanBounds != value)
            {
                fullScreenSpanBounds = value;
                OnPropertyChanged(nameof(FullScreenSpanBounds));
            }
        }
    }
    public IReadOnlyList<PlatformCapabilityDisposition?> CapabilityFilters { get; }
    public string CapabilitySearch
    {
        get => capabilitySearch;
        // Set returns true only on a change, so the capability list is refiltered only when the
        // search text differs.
        set { if (Set(ref capabilitySearch, value)) FilterCapabilities(); }
    }

    public PlatformCapabilityDisposition? CapabilityFilter
    {
        get => capabilityFilter;
        set { if (Set(ref capabilityFilter, value)) FilterCapabilities(); }
    }

    /// <summary>
    /// Built from the capability report field, so it reflects whichever report is currently held.
    /// </summary>
    public string CapabilityEnvironment => $"{capabilityReport.Platform} · {capabilityReport.OsVersion} · {capabilityReport.Engine}";

    public ProfileItemViewModel? SelectedProfile
    {
        get => selected;
        set
        {
            // A new selection affects command availability, the selection flags and the compact
            // credential display.
            if (Set(ref selected, value))
            {
                RaiseCommands();
                OnPropertyChanged(nameof(HasSelectedProfile));
                OnPropertyChanged(nameof(HasNoSelectedProfile));
                RaiseCompactCredentialState();
            }
        }
    }
    public bool HasSelectedProfile => SelectedProfile is not null;
    public bool HasNoSelectedProfile => SelectedProfile is null;
    public ProfileEditorViewModel Editor
    {
        get => editor;
        private set
        {
            // Reassigning the same editor returns early; otherwise the handler would be attached a
            // second time.
            if (ReferenceEquals(editor, value))
            {
                return;
            }
            // Detaching first keeps events from the replaced editor from still reaching
            // OnEditorPropertyChanged.
            editor.PropertyChanged -= OnEditorPropertyChanged;
            editor = value;
            // The new editor's name is captured at the moment of the swap, before any further
            // edits.
            inheritedDisplayName = value.DisplayName;
            editor.PropertyChanged += OnEditorPropertyChanged;
            OnPropertyChanged(nameof(Editor));
            RaiseEditor();
            // Draft saves are scheduled only once draftReady is set, so swaps made before then do
            // not write a draft.
            if (draftReady)
            {
                ScheduleDraftSave();
            }
        }
    }
    public string SearchText
    {
        get => search;
        // Changes to the search text, the sort mode and the recent-only flag all re-run Filter.
        set { if (Set(ref search, value)) Filter(); }
    }

    public ProfileSortMode SortMode
    {
        get => sortMode;
        set { if (Set(ref sortMode, value)) Filter(); }
    }

    public bool RecentOnly
    {
        get => recentOnly;
        set { if (Set(ref recentOnly, value)) Filter(); }
    }

    public IReadOnlyList<ProfileSortMode> SortModes { get; }
    public string ConnectionState
    {
        get => state;
        private set
        {
            // The status summary embeds the state, so it is re-raised along with it.
            if (Set(ref state, value))
            {
                OnPropertyChanged(nameof(SessionStatusSummary));
            }
        }
    }
    /// <summary>
    /// Reconnecting takes precedence over full screen in the summary prefix.
    /// </summary>
    public string SessionStatusSummary => IsReconnecting
        ? $"재연결 중 · {ConnectionState}"
        : IsFullScreen ? $"전체 화면 · {ConnectionState}" : ConnectionState;
    public string DisplayName
    {
        get => Editor.DisplayName;
        set
        {
            // The editor holds the value. This property only forwards it and refreshes the
            // commands that depend on it.
            Editor.DisplayName = value;
            OnPropertyChanged(nameof(DisplayName));
            RaiseCommands();
        }
    }
    public string EndpointInput
    {
        get => Editor.Endpoint;
        set
        {
            Editor.Endpoint = value;
            // Any edit to the endpoint clears the current validation message.
            ValidationMessage = null;
            OnPropertyChanged(nameof(EndpointInput));
            RaiseCommands();
        }
    }
    public string UserNameHint
    {
        get => Editor.UserNameHint;
        set { Editor.UserNameHint = value; OnPropertyChanged(nameof(UserNameHint)); RaiseCommands(); }
    }
    public string? ValidationMessage
    {
        get => error;
        // The two derived properties that read the message are raised only when it changes.
        private set { if (Set(ref error, value)) { OnPropertyChanged(nameof(HasValidationMessage)); OnPropertyChanged(nameof(ValidationSummary)); } }
    }
    public bool HasValidationMessage => error is not null;
    public string ValidationSummary => error is null ? "입력 오류 없음" : "입력 오류: " + error;

    public string? NoticeMessage
    {
        get => notice;
        private set { if (Set(ref notice, value)) OnPropertyChanged(nameof(HasNoticeMessage)); }
    }

    public bool HasNoticeMessage => notice is not null;
    /// <summary>
    /// A change in busy state refreshes command availability, because commands are gated on it.
    /// </summary>
    public bool IsBusy { get => busy; private set { if (Set(ref busy, value)) RaiseCommands(); } }
    public bool IsCredentialPromptSupported => credentials.IsSupported;

    public string CompactUserNameText
    {
        get
        {
            // When the editor has no user name, the matching stored profile's hint is used
            // instead.
            var userName = Editor.UserNameHint.Trim();
            if (userName.Length == 0)
            {
                userName = MatchingStoredProfile?.UserNameHint?.Trim() ?? string.Empty;
            }
            if (userName.Length == 0)
            {
                return "지정되지 않음";
            }

            var domain = Editor.Domain.Trim();
            return domain.Length > 0 && !userName.Contains('\\') && !userName.Contains('@') ? $"{domain}\\{userName}" : userName;
        }
    }

    /// <summary>
    /// A credential counts as stored if the editor has one or if the matching stored profile holds
    /// a reference.
    /// </summary>
    public bool HasStoredCredential => Editor.HasStoredCredential || MatchingStoredProfile?.CredentialReference is not null;
    public bool HasNoStoredCredential => !HasStoredCredential;
    public IReadOnlyList<string> RecentEndpoints
    {
        get => recentEndpoints;
        private set
        {
            // An ordinal sequence comparison skips notifications when the new list has the same
            // contents.
            if (recentEndpoints.SequenceEqual(value, StringComparer.Ordinal))
            {
                return;
            }

            recentEndpoints = value;
            OnPropertyChanged(nameof(RecentEndpoints));
        }
    }

    /// <summary>
    /// Fallback order: first the profile matching the endpoint, then the editor's profile id, then
    /// the selected profile, but only while the endpoint box is blank.
    /// </summary>
    private ConnectionProfile? CredentialTargetProfile =>
        MatchingStoredProfile ??
        (Editor.ProfileId is { } id ? all.FirstOrDefault(p => p.ProfileId == id) : null) ??
        (string.IsNullOrWhiteSpace(Editor.Endpoint) ? SelectedProfile?.Profile : null);

    private ConnectionProfile? MatchingStoredProfile
    {
        get
        {
            var selectedProfile = SelectedProfile?.Profile;
            // The trimmed endpoint is put into RDP URI form before parsing, so plain host input
            // can still parse.
            var parsedEndpoint = RdpEndpointParser.Parse(ProfileEditorViewModel.AsRdpUri(Editor.Endpoint.Trim()));
            if (!parsedEndpoint.IsSuccess)
            {
                // For an endpoint that does not parse, the selected profile is returned only when
                // the editor is editing that profile and the endpoint is blank.
                return selectedProfile is not null &&
                    Editor.ProfileId == selectedProfile.ProfileId &&
                    string.IsNullOrWhiteSpace(Editor.Endpoint)
                    ? selectedProfile
                    : null;
            }

            var endpoint = parsedEndpoint.Value.CanonicalUri;
            // Canonical URIs are compared case-insensitively. The selected profile is preferred
            // over the first stored match.
            return selectedProfile is not null &&
                   string.Equals(endpoint, selectedProfile.Endpoint.CanonicalUri, StringComparison.OrdinalIgnoreCase)
                ? selectedProfile
                : all.FirstOrDefault(stored => string.Equals(stored.Endpoint.CanonicalUri, endpoint, StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool AreOptionsVisible
    {
        get => optionsVisible;
        private set
        {
            // Visibility of the placeholder, the session surface and the button text all depend on
            // this flag.
            if (Set(ref optionsVisible, value))
            {
                OnPropertyChanged(nameof(AreOptionsCollapsed));
                OnPropertyChanged(nameof(OptionsButtonText));
                OnPropertyChanged(nameof(IsIdlePlaceholderVisible));
                OnPropertyChanged(nameof(IsSessionSurfaceVisible));
            }
        }
    }
    public bool AreOptionsCollapsed => !AreOptionsVisible;
    public bool IsSessionChromeVisible => !IsSessionActive;
    public bool IsCompactConnectionHeaderVisible => AreOptionsCollapsed && IsSessionChromeVisible;
    public bool IsIdlePlaceholderVisible => AreOptionsCollapsed && IsSessionIdle && IsSessionChromeVisible;
    public bool IsSessionNavigationVisible => IsSessionActive && sessionNavigationVisible;
    public string OptionsButtonText => AreOptionsVisible ? "옵션 숨기기" : "옵션 표시";
    public bool IsSessionSurfaceVisible => !AreOptionsVisible && (IsSessionActive || IsConnectionPending);
    /// <summary>
    /// While idle the surface is capped at 32; during a pending or active session it has no limit.
    /// </summary>
    public double SessionSurfaceMaximumHeight => IsSessionActive || IsConnectionPending ? double.PositiveInfinity : 32;
    public bool IsHelpVisible
    {
        get => helpVisible;
        private set => Set(ref helpVisible, value);
    }

    public string VersionDisplay
    {
        get
        {
            var version = typeof(ShellViewModel).Assembly.GetName().Version;
            return version is null
                ? "xRemote 개발 빌드"
                : $"xRemote {version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public string UpdateStatusMessage => updateStatusMessage;

    public string WindowTitle
    {
        get
        {
            // A null or empty target gives the plain title without a prefix.
            var prefix = SessionWindowTarget is { Length: > 0 } target
                ? $"{target} - 원격 데스크톱 연결"
                : "원격 데스크톱 연결";
            // Only download-progress messages are appended, and only while the status is visible.
            return updateStatusVisible && updateStatusMessage.StartsWith("업데이트 다운로드 중", StringComparison.Ordinal)
                ? $"{prefix} · {updateStatusMessage}"
                : prefix;
        }
    }

    public int UpdateProgress => updateProgress ?? 0;
    public bool IsUpdateProgressIndeterminate => updateProgress is null;
    public bool IsUpdateStatusVisible => updateStatusVisible;

    public void SetUpdateStatus(string message, int? progress, bool isVisible)
    {
        // A null message is stored as empty text, so the StartsWith check in WindowTitle never
        // sees null.
        updateStatusMessage = message ?? string.Empty;
        updateProgress = progress;
        updateStatusVisible = isVisible;
        OnPropertyChanged(nameof(UpdateStatusMessage));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(UpdateProgress));
        OnPropertyChanged(nameof(IsUpdateProgressIndeterminate));
        OnPropertyChanged(nameof(IsUpdateStatusVisible));
    }

    public int SelectedSettingsTabIndex
    {
        get => selectedSettingsTabIndex;
        // The index is clamped to 0–7. Example: -1 becomes 0 and 9 becomes 7.
        set => Set(ref selectedSettingsTabIndex, Math.Clamp(value, 0, 7));
    }

    public int ValidationFocusVersion => validationFocusVersion;
    public string? ValidationFocusTarget => validationFocusTarget;
    /// <summary>
    /// A size below 200 on either side is treated as not yet measured.
    /// </summary>
    public string CurrentDisplaySizeLabel => currentDisplayWidth < 200 || currentDisplayHeight < 200
        ? "현재 화면 크기 확인 중"
        : $"현재 화면 {currentDisplayWidth} × {currentDisplayHeight}";
    public bool IsFullScreen
    {
        get => fullScreen;
        private set
        {
            // Entering full screen ends the connect hold; leaving full screen ends a one-monitor
            // span.
            if (Set(ref fullScreen, value))
            {
                OnPropertyChanged(nameof(SessionStatusSummary));
                OnPropertyChanged(nameof(CanToggleSessionMonitors));
                if (value)
                {
                    ReleaseFullScreenHold();
                }
                else
                {
                    ReleaseSingleMonitorSpan();
                }
            }
        }
    }

    /// <summary>
    /// Leaving full screen ends a one-monitor span, so the session drops back to the single-monitor
    /// baseline and the next toggle records the ids in use again. A wider selection is never touched.
    /// </summary>
    private void ReleaseSingleMonitorSpan()
    {
        // Only a one-id span that has bounds is released. Wider spans, and sessions with no span,
        // are left as they are.
        if (sessionMonitorIds.Length != 1 || fullScreenSpanBounds is null)
        {
            return;
        }

        // The span ids are emptied, so the next toggle records the current monitor as the baseline
        // again.
        sessionMonitorIds = Array.Empty<int>();
        monitorIdsInUse = null;
        OnPropertyChanged(nameof(SessionMonitorIds));
        OnPropertyChanged(nameof(HasPendingMonitorChange));
        FullScreenSpanBounds = null;
    }

    /// <summary>
    /// True while the window is held full-screen for the next connect.
    /// </summary>
    public bool IsFullScreenHeldForConnect => fullScreenHeldForConnect;

    /// <summary>
    /// Holds the window full-screen across the next connect. Does nothing while a session is active or
    /// a hold is already in place.
    /// </summary>
    public void HoldFullScreenForNextConnect()
    {
        // Returns early during an active session or while a hold is already in place.
        if (IsSessionActive || fullScreenHeldForConnect)
        {
            return;
        }

        // IsFullScreen is raised as well as the hold flag when the hold begins.
        fullScreenHeldForConnect = true;
        OnPropertyChanged(nameof(IsFullScreenHeldForConnect));
        OnPropertyChanged(nameof(IsFullScreen));
    }

    /// <summary>
    /// Ends the hold.
    /// </summary>
    private void ReleaseFullScreenHold()
    {
        if (!fullScreenHeldForConnect)
        {
            return;
        }

        // IsFullScreen is raised again when the hold ends.
        fullScreenHeldForConnect = false;
        OnPropertyChanged(nameof(IsFullScreenHeldForConnect));
        OnPropertyChanged(nameof(IsFullScreen));
    }
    /// <summary>
    /// A connection counts as pending while a connection cancellation source exists.
    /// </summary>
    public bool IsConnectionPending => connectionCancellation is not null;
    public bool IsSessionActive => sessionActive;
    public bool IsSessionIdle => !sessionActive && !IsConnectionPending;
    public bool IsReconnecting
    {
        get => reconnecting;
        private set
        {
            if (Set(ref reconnecting, value))
            {
                OnPropertyChanged(nameof(SessionStatusSummary));
            }
        }
    }

    /// <summary>
    /// Token of the view model's lifetime source, for work that should stop with the view model.
    /// </summary>
    public CancellationToken LifetimeToken => lifetime.Token;

    public IReadOnlyList<KeyboardHookMode> KeyboardHookModes { get; }
    public IReadOnlyList<AudioPlaybackMode> AudioPlaybackModes { get; }
    public IReadOnlyList<AudioCaptureMode> AudioCaptureModes { get; }
    public IReadOnlyList<VideoCaptureEncodingQuality> VideoCaptureEncodingQualities { get; }
    public IReadOnlyList<ConnectionType> ConnectionTypes { get; }
    public IReadOnlyList<GatewayAuthenticationMethod> GatewayAuthenticationMethods { get; }
    public IReadOnlyList<GatewayCredentialSource> GatewayCredentialSources { get; }
    public IReadOnlyList<ServerAuthenticationFailure> ServerAuthenticationFailures { get; }

    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand SaveProfileCommand { get; }
    public ICommand NewProfileCommand { get; }
    public ICommand EditProfileCommand { get; }
    public ICommand DuplicateProfileCommand { get; }
    public ICommand DeleteProfileCommand { get; }
    public ICommand ImportRdpCommand { get; }
    public ICommand ExportRdpCommand { get; }
    public ICommand RequestCredentialCommand { get; }
    public ICommand RequestGatewayCredentialCommand { get; }
    /// <summary>
    /// Exposes the platform surface that was supplied to this view model.
    /// </summary>
    public IPlatformSessionSurface SessionSurface => surface;
    public ICommand DeleteCredentialCommand { get; }
    public ICommand DeleteGatewayCredentialCommand { get; }
    public ICommand ResetSignInCommand { get; }
    public ICommand RemoveRecentEndpointCommand { get; }
    public ICommand ConnectProfileCommand { get; }
}
