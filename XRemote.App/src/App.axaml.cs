/*
 * Holds static factories and settings that a platform entry point supplies through the Configure
 * methods, then builds the shell view models and the window or view when Avalonia finishes
 * initializing. OnFrameworkInitializationCompleted throws unless a profile store factory was
 * configured first. All other factories are optional, and the session surface falls back to an
 * unsupported surface. Update status, title bar placement and remote audio mute live in static
 * fields shared by every shell. Shells created later read the cached values, and changes are
 * pushed to existing shells on the UI thread. Once the window is up, the first shell is
 * initialized and the startup handler runs against it.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.App.Reporting;
using XRemote.App.ViewModels;
using XRemote.App.Views;

namespace XRemote.App;

public sealed class App : Application
{
    private static Func<IProfileStore>? _profileStoreFactory;
    private static Func<IConnectionDraftStore>? _connectionDraftStoreFactory;
    private static Func<IPlatformSessionSurface>? _sessionSurfaceFactory;
    private static Func<IProfileFilePicker>? _filePickerFactory;
    private static Func<IUserConfirmation>? _confirmationFactory;
    private static Func<IPlatformCredentialPrompt>? _credentialPromptFactory;
    private static Func<IConnectionErrorPresenter>? _connectionErrorPresenterFactory;
    private static Func<IMonitorInventory>? _monitorInventoryFactory;
    private static Func<ILocalDriveInventory>? _localDriveInventoryFactory;
    private static Func<IXRemoteFeedbackSender>? _feedbackSenderFactory;
    private static Func<ITextClipboard>? _textClipboardFactory;
    private static Func<IFeedbackImagePicker>? _feedbackImagePickerFactory;
    /// <summary>
    /// Receives the first shell and its lifetime token. It runs after that shell initializes, and
    /// DispatchStartupHandlerAsync can run it again on demand.
    /// </summary>
    private static Func<ShellViewModel, CancellationToken, Task>? _startupHandler;
    /// <summary>
    /// The shell created at framework initialization. ClearStartupHandler nulls it, which turns
    /// DispatchStartupHandlerAsync into a no-op and stops single-view update status delivery.
    /// </summary>
    private static ShellViewModel? _currentViewModel;
    /// <summary>
    /// Set only under the classic desktop lifetime. When present, ReportUpdateStatus reaches every
    /// shell through it instead of only the first.
    /// </summary>
    private static WorkspaceViewModel? _workspace;
    /// <summary>
    /// These three fields cache the last reported update status, so CreateShellViewModel can give
    /// shells opened later the same status.
    /// </summary>
    private static string _updateStatusMessage = string.Empty;
    private static int? _updateProgress;
    private static bool _isUpdateStatusVisible;
    private static Action<double, bool?>? _saveFullScreenTitleBarPlacement;
    private static bool? _fullScreenTitleBarPinned;
    /// <summary>
    /// Center of the bar until ConfigureFullScreenTitleBarPlacement or a drag replaces it.
    /// </summary>
    private static double _fullScreenTitleBarCenterRatio = 0.5;
    private static bool _remoteAudioMuted;
    private static Action<bool>? _setRemoteAudioMuted;

    /// <summary>세션 창의 원격 오디오 음소거 상태입니다.</summary>
    internal static bool RemoteAudioMuted => _remoteAudioMuted;

    /// <summary>음소거 상태가 바뀔 때 발생합니다.</summary>
    internal static event Action? RemoteAudioMutedChanged;

    internal static void SetRemoteAudioMuted(bool muted)
    {
        // Returning on an unchanged value means the platform callback and the event fire only on a
        // real change.
        if (_remoteAudioMuted == muted)
        {
            return;
        }

        // The field is updated before either notification, so the callback and event handlers both
        // read the new state from RemoteAudioMuted.
        _remoteAudioMuted = muted;
        _setRemoteAudioMuted?.Invoke(muted);
        RemoteAudioMutedChanged?.Invoke();
    }

    /// <summary>연결 진단 리포트에 이벤트를 기록하는 보고자입니다. 피드백 송신기가 구성되지 않았거나 보고자 기능이 없으면 null입니다.</summary>
    internal static IXRemoteConnectionDiagnostics? ConnectionDiagnostics =>
        _feedbackSenderFactory?.Invoke() as IXRemoteConnectionDiagnostics;

    /// <summary>저장된 전체화면 상단바 핀 상태입니다.</summary>
    internal static bool? FullScreenTitleBarPinned => _fullScreenTitleBarPinned;

    /// <summary>상단바를 내리거나 핀할 때 저장된 위치를 갱신합니다.</summary>
    internal static void RememberFullScreenTitleBarPinned(bool pinned)
    {
        _fullScreenTitleBarPinned = pinned;
        // Pin state and ratio are always saved together, so each save also persists the ratio last
        // remembered.
        _saveFullScreenTitleBarPlacement?.Invoke(_fullScreenTitleBarCenterRatio, _fullScreenTitleBarPinned);
    }

    /// <summary>저장된 전체화면 중앙 핸들 가로 위치 비율(0~1)입니다.</summary>
    internal static double FullScreenTitleBarCenterRatio => _fullScreenTitleBarCenterRatio;

    /// <summary>드래그로 이동한 중앙 핸들의 가로 위치 비율을 저장합니다.</summary>
    internal static void RememberFullScreenTitleBarCenterRatio(double centerRatio)
    {
        // A non-finite input becomes 0.5 and the result is clamped to 0..1. For example, NaN gives
        // 0.5, 1.7 gives 1 and -0.2 gives 0.
        _fullScreenTitleBarCenterRatio = Math.Clamp(double.IsFinite(centerRatio) ? centerRatio : 0.5, 0, 1);
        _saveFullScreenTitleBarPlacement?.Invoke(_fullScreenTitleBarCenterRatio, _fullScreenTitleBarPinned);
    }

    public static void ConfigureProfileStore(Func<IProfileStore> profileStoreFactory)
    {
        // Each required Configure method rejects null and replaces any earlier factory. The
        // factory is invoked once per shell created, not once overall.
        _profileStoreFactory = profileStoreFactory ?? throw new ArgumentNullException(nameof(profileStoreFactory));
    }

    public static void ConfigureConnectionDraftStore(Func<IConnectionDraftStore> connectionDraftStoreFactory)
    {
        _connectionDraftStoreFactory =
            connectionDraftStoreFactory ?? throw new ArgumentNullException(nameof(connectionDraftStoreFactory));
    }

    public static void ConfigureSessionSurface(Func<IPlatformSessionSurface> sessionSurfaceFactory)
    {
        _sessionSurfaceFactory = sessionSurfaceFactory ?? throw new ArgumentNullException(nameof(sessionSurfaceFactory));
    }

    public static void ConfigureProfileInteractions(
        Func<IProfileFilePicker> filePickerFactory,
        Func<IUserConfirmation> confirmationFactory)
    {
        _filePickerFactory = filePickerFactory ?? throw new ArgumentNullException(nameof(filePickerFactory));
        _confirmationFactory = confirmationFactory ?? throw new ArgumentNullException(nameof(confirmationFactory));
    }

    public static void ConfigureConnectionErrorPresenter(
        Func<IConnectionErrorPresenter> connectionErrorPresenterFactory)
    {
        _connectionErrorPresenterFactory = connectionErrorPresenterFactory
            ?? throw new ArgumentNullException(nameof(connectionErrorPresenterFactory));
    }

    public static void ConfigureCredentialPrompt(Func<IPlatformCredentialPrompt> credentialPromptFactory)
    {
        _credentialPromptFactory = credentialPromptFactory
            ?? throw new ArgumentNullException(nameof(credentialPromptFactory));
    }

    public static void ConfigureMonitorInventory(Func<IMonitorInventory> monitorInventoryFactory)
    {
        _monitorInventoryFactory = monitorInventoryFactory
            ?? throw new ArgumentNullException(nameof(monitorInventoryFactory));
    }

    public static void ConfigureLocalDriveInventory(Func<ILocalDriveInventory> localDriveInventoryFactory)
    {
        _localDriveInventoryFactory = localDriveInventoryFactory
            ?? throw new ArgumentNullException(nameof(localDriveInventoryFactory));
    }

    public static void ConfigureReporting(
        Func<IXRemoteFeedbackSender> feedbackSenderFactory,
        Func<ITextClipboard>? textClipboardFactory = null,
        Func<IFeedbackImagePicker>? feedbackImagePickerFactory = null)
    {
        _feedbackSenderFactory = feedbackSenderFactory ?? throw new ArgumentNullException(nameof(feedbackSenderFactory));
        // Clipboard and image picker may be null. Passing null clears a factory configured by an
        // earlier call.
        _textClipboardFactory = textClipboardFactory;
        _feedbackImagePickerFactory = feedbackImagePickerFactory;
    }

    public static void ConfigureStartupHandler(Func<ShellViewModel, CancellationToken, Task> startupHandler)
    {
        _startupHandler = startupHandler ?? throw new ArgumentNullException(nameof(startupHandler));
    }

    public static void ConfigureFullScreenTitleBarPlacement(
        double centerRatio,
        bool? pinned,
        Action<double, bool?> savePlacement)
    {
        // Uses the same normalization as RememberFullScreenTitleBarCenterRatio but does not call
        // savePlacement, so loading stored values does not write them back.
        _fullScreenTitleBarCenterRatio = Math.Clamp(double.IsFinite(centerRatio) ? centerRatio : 0.5, 0, 1);
        _fullScreenTitleBarPinned = pinned;
        _saveFullScreenTitleBarPlacement = savePlacement
            ?? throw new ArgumentNullException(nameof(savePlacement));
    }

    public static void ConfigureRemoteAudioMute(bool muted, Action<bool> setMuted)
    {
        // Sets the initial state directly, so neither the callback nor RemoteAudioMutedChanged
        // fires here.
        _remoteAudioMuted = muted;
        _setRemoteAudioMuted = setMuted ?? throw new ArgumentNullException(nameof(setMuted));
    }

    public static void ClearStartupHandler()
    {
        _startupHandler = null;
        _currentViewModel = null;
    }

    public static Task DispatchStartupHandlerAsync(CancellationToken cancellationToken = default)
    {
        // If either the handler or the current shell is missing, this completes immediately
        // without calling anything.
        return _startupHandler is not null && _currentViewModel is not null
            ? _startupHandler(_currentViewModel, cancellationToken)
            : Task.CompletedTask;
    }

    public static void ReportUpdateStatus(
        string message,
        int? progress,
        bool isVisible = true)
    {
        _updateStatusMessage = message ?? string.Empty;
        // Progress is kept in 0..100, so 150 becomes 100 and -5 becomes 0. Null stays null.
        _updateProgress = progress is null
            ? null
            : Math.Clamp(progress.Value, 0, 100);
        _isUpdateStatusVisible = isVisible;

        // Copying the static to a local fixes the target before posting. The posted lambdas read
        // the static status fields when they run, so a later report applies its values even to an
        // earlier queued post.
        var workspace = _workspace;
        if (workspace is not null)
        {
            // Posting lets callers report from any thread. Shell updates then happen on the UI
            // thread after this method returns.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                workspace.ForEachShell(
                    shell => shell.SetUpdateStatus(_updateStatusMessage, _updateProgress, _isUpdateStatusVisible)));
            return;
        }

        var viewModel = _currentViewModel;
        if (viewModel is not null)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                viewModel.SetUpdateStatus(_updateStatusMessage, _updateProgress, _isUpdateStatusVisible));
        }
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The profile store is the one mandatory dependency, and the draft store may be null. Both
        // instances are shared by every shell created below.
        var store = _profileStoreFactory?.Invoke()
            ?? throw new InvalidOperationException("플랫폼 진입점에서 프로필 저장소를 구성해야 합니다.");
        var draftStore = _connectionDraftStoreFactory?.Invoke();
        var viewModel = CreateShellViewModel(store, draftStore);
        _currentViewModel = viewModel;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The workspace gets a factory for further shells that reuse the same stores, plus the
            // already-built first shell.
            var workspace = new WorkspaceViewModel(() => CreateShellViewModel(store, draftStore), viewModel);
            _workspace = workspace;
            var window = new MainWindow
            {
                DataContext = viewModel
            };
            window.AttachWorkspace(workspace);
            // Shells are built with DisposesStores false, so the stores are disposed here only
            // after the workspace and its shells finish disposing.
            window.Closed += async (_, _) =>
            {
                await workspace.DisposeAsync();
                if (draftStore is IDisposable disposableDraftStore) disposableDraftStore.Dispose();
                if (store is IDisposable disposableStore) disposableStore.Dispose();
            };
            desktop.MainWindow = window;
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            // The single-view path creates no workspace, so update status reaches only this shell,
            // through _currentViewModel.
            single.MainView = new ShellView
            {
                DataContext = viewModel
            };
        }

        // The task is discarded so framework initialization finishes without waiting for the shell
        // to load.
        _ = InitializeAndDispatchAsync(viewModel);

        base.OnFrameworkInitializationCompleted();
    }

    private static ShellViewModel CreateShellViewModel(IProfileStore store, IConnectionDraftStore? draftStore)
    {
        // A missing surface factory does not fail startup, and each shell gets its own unsupported
        // surface instead.
        IPlatformSessionSurface sessionSurface = _sessionSurfaceFactory?.Invoke()
            ?? new UnsupportedPlatformSessionSurface(
                "이 플랫폼의 RDP 세션 표면이 구성되지 않았습니다.");

        // Every optional factory is invoked afresh for this shell and passes null when not
        // configured. DisposesStores is false because the shared stores outlive any single shell.
        var viewModel = new ShellViewModel(
            store,
            sessionSurface: sessionSurface,
            filePicker: _filePickerFactory?.Invoke(),
            confirmation: _confirmationFactory?.Invoke(),
            credentialPrompt: _credentialPromptFactory?.Invoke(),
            localDriveInventory: _localDriveInventoryFactory?.Invoke(),
            feedbackSender: _feedbackSenderFactory?.Invoke(),
            textClipboard: _textClipboardFactory?.Invoke(),
            draftStore: draftStore,
            feedbackImagePicker: _feedbackImagePickerFactory?.Invoke(),
            connectionErrorPresenter: _connectionErrorPresenterFactory?.Invoke(),
            monitorInventory: _monitorInventoryFactory?.Invoke())
        {
            DisposesStores = false
        };
        // Applies the cached update status so a shell opened after a report starts out showing it.
        viewModel.SetUpdateStatus(
            _updateStatusMessage,
            _updateProgress,
            _isUpdateStatusVisible);
        return viewModel;
    }

    private static async Task InitializeAndDispatchAsync(ShellViewModel viewModel)
    {
        // Only cancellations that occur while the shell's lifetime token is cancelled are caught
        // here. Any other exception ends the returned task, which the caller discards.
        try
        {
            await viewModel.InitializeAsync();
            // The handler is read after initialization, so a ClearStartupHandler call made during
            // InitializeAsync prevents it from running.
            var startupHandler = _startupHandler;
            // The handler is skipped if the shell's lifetime ended while it was initializing.
            if (startupHandler is not null && !viewModel.LifetimeToken.IsCancellationRequested)
            {
                await startupHandler(viewModel, viewModel.LifetimeToken);
            }
        }
        catch (OperationCanceledException) when (viewModel.LifetimeToken.IsCancellationRequested)
        {
            // 창 종료에 의한 정상 중단입니다.
        }
    }
}
