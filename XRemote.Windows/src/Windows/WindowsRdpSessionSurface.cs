using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.Diagnostics;
using XRemote.Windows.Credentials;
using XRemote.Windows.Events;
using XRemote.Windows.Hosting;

namespace XRemote.Windows;

/// <summary>
/// The app's session surface over the Windows RDP ActiveX engine: options are mapped by
/// ActiveXConnectionOptionMapper, and every connect gets a boundary of its own. The boundary
/// disposes its dispatcher, so a new one is made for each connect.
/// </summary>
public sealed class WindowsRdpSessionSurface(
    Func<IActiveXStaDispatcher> dispatchers,
    IActiveXHostAdapterFactory factory,
    IActiveXRegistrationSource registrations,
    IWindowsCredentialVault? vault = null) : IPlatformSessionSurface
{
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(10);
    private readonly ActiveXConnectionOptionMapper mapper = new();
    private ActiveXSessionBoundary? boundary;
    private AppliedSettingsSnapshot? pendingSnapshot;
    private TaskCompletionSource ended = new();
    private CancellationTokenRegistration closeOnCancel;
    private nint parentWindow;
    private volatile bool fullScreen;

    public event EventHandler<PlatformSessionEvent>? SessionEvent;

    public bool IsSupported => Probe().Generation != ActiveXClientGeneration.Unknown;

    public string UnsupportedMessage => "이 PC에 Windows 원격 데스크톱 ActiveX 컨트롤이 등록되어 있지 않습니다.";

    private WindowsRdpCapabilities Probe() => new ActiveXCapabilityProbe().Probe(registrations);

    /// <summary>
    /// On Windows the control lives in a child window of its own, which the session host sizes;
    /// elsewhere the host's window is only the parent the boundary checks, and nothing is drawn.
    /// </summary>
    public nint CreateNativeControl(nint parentHandle)
    {
        const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPCHILDREN = 0x02000000;
        var container = OperatingSystem.IsWindows()
            ? NativeMethods.CreateWindowEx(0, "Static", string.Empty, WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN, 0, 0, 1, 1, parentHandle, 0, 0, 0)
            : 0;
        parentWindow = container != 0 ? container : parentHandle;
        return container;
    }

    public void DestroyNativeControl(nint controlHandle)
    {
        if (controlHandle != 0 && OperatingSystem.IsWindows()) NativeMethods.DestroyWindow(controlHandle);
        parentWindow = 0;
    }

    public void Resize(int pixelWidth, int pixelHeight) => boundary?.Resize(pixelWidth, pixelHeight);

    public void Focus() => boundary?.Focus();

    public async ValueTask<PlatformSessionResult> ConnectAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var capabilities = Probe();
        if (capabilities.Generation == ActiveXClientGeneration.Unknown) return PlatformSessionResult.Failure(UnsupportedMessage);
        var storedCredential = vault is not null && !string.IsNullOrEmpty(profile.CredentialReference);
        var mapping = mapper.Map(profile.Endpoint, profile.UserNameHint ?? string.Empty, profile.Options, capabilities, storedCredential);
        // An option the control cannot honour refuses the whole connect before anything is created.
        if (!mapping.CanConnect)
        {
            return PlatformSessionResult.Failure("이 연결 설정은 Windows 원격 데스크톱 엔진에서 적용할 수 없어 연결하지 않았습니다. " +
                string.Join(" ", mapping.Unsupported.Select(item => $"{item.SettingPath ?? item.Feature.ToString()}: {item.Reason}")));
        }
        await ReleaseBoundaryAsync();
        var session = new ActiveXSessionBoundary(dispatchers(), factory);
        var sessionId = Guid.NewGuid();
        var end = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        session.AppliedSettingsObserved += (_, snapshot) => pendingSnapshot = snapshot;
        session.RdpEvent += (_, value) => OnRdpEvent(sessionId, end, value);
        (boundary, ended, fullScreen) = (session, end, false);
        session.Prepare(mapping);
        if (storedCredential)
            session.UseAutoLogonSecret(await vault!.AcquireAsync(CredentialTarget.Parse(profile.CredentialReference!), cancellationToken));
        var result = await session.ConnectAsync(parentWindow, cancellationToken);
        if (!result.Succeeded) return PlatformSessionResult.Failure(Describe(result));
        // Cancelling the attempt after the request went out still closes the session while it connects.
        closeOnCancel = cancellationToken.Register(session.RequestClose);
        return PlatformSessionResult.Success();
    }

    public async ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        if (boundary is not { } session) return;
        if (session.State is ActiveXSessionState.Connecting or ActiveXSessionState.Connected)
        {
            session.RequestClose();
            // The control reports the end on its own thread; waiting for it lets the shell see the
            // disconnect before the boundary goes.
            try { await ended.Task.WaitAsync(CloseTimeout, cancellationToken); }
            catch (TimeoutException) { }
        }
        await ReleaseBoundaryAsync();
    }

    public async ValueTask<PlatformSessionResult> SetFullScreenAsync(bool enabled, CancellationToken cancellationToken)
    {
        if (boundary is not { } session) return PlatformSessionResult.Failure("연결된 원격 세션이 없습니다.");
        // A container that handles full screen is answered with the control's own request for the
        // state it was just given; known beforehand, that echo is not passed on as the control's.
        var previous = fullScreen;
        fullScreen = enabled;
        var result = await session.SetFullScreenAsync(enabled, cancellationToken);
        if (!result.Succeeded)
        {
            fullScreen = previous;
            return PlatformSessionResult.Failure("전체 화면을 전환하지 못했습니다. " + Describe(result));
        }
        return PlatformSessionResult.Success(enabled ? "전체 화면으로 전환했습니다." : "창 모드로 돌아왔습니다.");
    }

    public ValueTask<bool> RequestGracefulCloseAsync(CancellationToken cancellationToken) =>
        boundary is { } session ? session.RequestGracefulCloseAsync(CloseTimeout, cancellationToken) : ValueTask.FromResult(true);

    public PlatformCapabilityReport GetCapabilityReport()
    {
        var capabilities = Probe();
        return new(Environment.OSVersion.Platform.ToString(), Environment.OSVersion.VersionString, "RDP ActiveX " + capabilities.Generation,
            Enum.GetValues<RdpFeature>().Select(feature => new PlatformCapabilityItem(feature.ToString(), capabilities[feature] switch
            {
                RdpFeatureSupport.Supported => PlatformCapabilityDisposition.Supported,
                RdpFeatureSupport.RequiresRuntimeProbe => PlatformCapabilityDisposition.RequiresRuntimeProbe,
                _ => PlatformCapabilityDisposition.Unsupported,
            }, (capabilities[feature] switch
            {
                RdpFeatureSupport.Supported => $"RDP ActiveX {capabilities.Generation}에서 지원합니다.",
                RdpFeatureSupport.RequiresRuntimeProbe => "ActiveX 인스턴스에서 런타임 지원 확인이 필요합니다.",
                _ when capabilities.Generation == ActiveXClientGeneration.Unknown => UnsupportedMessage,
                _ => $"RDP ActiveX {capabilities.Generation}에서 지원되지 않습니다.",
            }) + (Interop.ActiveXCapabilityInventory.Features.TryGetValue(feature, out var entry) ? $" ({entry.Interface}.{entry.Member})" : string.Empty))).ToArray());
    }

    public ValueTask DisposeAsync() => ReleaseBoundaryAsync();

    private async ValueTask ReleaseBoundaryAsync()
    {
        closeOnCancel.Dispose();
        if (Interlocked.Exchange(ref boundary, null) is { } session) await session.DisposeAsync();
    }

    /// <summary>
    /// Engine events the shell has a kind for are passed on with their classified failure,
    /// codes and server identity; the last applied-settings snapshot rides on the next one. A login
    /// failure or fatal error ends the attempt, so a disconnect follows it.
    /// </summary>
    private void OnRdpEvent(Guid sessionId, TaskCompletionSource end, WindowsRdpEvent value)
    {
        PlatformSessionEventKind? kind = value.Kind switch
        {
            WindowsRdpEventKind.Connecting => PlatformSessionEventKind.Connecting,
            WindowsRdpEventKind.Connected => PlatformSessionEventKind.Connected,
            WindowsRdpEventKind.LoginCompleted => PlatformSessionEventKind.LoginCompleted,
            WindowsRdpEventKind.LoginFailed or WindowsRdpEventKind.FatalError => PlatformSessionEventKind.Failed,
            WindowsRdpEventKind.Warning => PlatformSessionEventKind.Warning,
            WindowsRdpEventKind.Disconnected => PlatformSessionEventKind.Disconnected,
            WindowsRdpEventKind.AutoReconnecting => PlatformSessionEventKind.Reconnecting,
            WindowsRdpEventKind.AutoReconnected => PlatformSessionEventKind.Reconnected,
            WindowsRdpEventKind.AuthenticationWarningDisplayed => PlatformSessionEventKind.CertificateWarningShown,
            WindowsRdpEventKind.AuthenticationWarningDismissed => PlatformSessionEventKind.CertificateWarningDismissed,
            WindowsRdpEventKind.FullScreenRequested when !fullScreen => PlatformSessionEventKind.FullScreenRequested,
            WindowsRdpEventKind.LeaveFullScreenRequested when fullScreen => PlatformSessionEventKind.LeaveFullScreenRequested,
            _ => null,
        };
        if (kind is not { } mapped) return;
        var snapshot = Interlocked.Exchange(ref pendingSnapshot, null);
        var converted = new PlatformSessionEvent(sessionId, mapped, value.UserMessage, value.Failure, value.ServerIdentity, value.PolicyReason,
            snapshot is null ? null : new PlatformAppliedSettingsSnapshot(snapshot.Stage.ToString(), snapshot.Settings.Select(setting =>
                // Both state enums list Match, Different and Unknown in the same order.
                new PlatformAppliedSetting(setting.SettingPath, (PlatformAppliedSettingState)setting.State, setting.Reason)).ToArray()),
            value.DiagnosticCode, value.DiagnosticDetail);
        SessionEvent?.Invoke(this, converted);
        if (mapped == PlatformSessionEventKind.Failed) SessionEvent?.Invoke(this, converted with { Kind = PlatformSessionEventKind.Disconnected, AppliedSettings = null });
        if (mapped is PlatformSessionEventKind.Failed or PlatformSessionEventKind.Disconnected) end.TrySetResult();
    }

    private static string Describe(ActiveXSessionResult result) => (result.Failure switch
    {
        ActiveXSessionFailure.NotRegistered => "Windows 원격 데스크톱 ActiveX 컨트롤이 등록되어 있지 않습니다.",
        ActiveXSessionFailure.InvalidParentWindow => "원격 화면을 표시할 창이 아직 준비되지 않았습니다.",
        ActiveXSessionFailure.ComActivationFailed or ActiveXSessionFailure.EventSubscriptionFailed => "Windows 원격 데스크톱 ActiveX 컨트롤을 시작하지 못했습니다.",
        ActiveXSessionFailure.ConnectFailed => "원격 데스크톱 연결을 시작하지 못했습니다.",
        ActiveXSessionFailure.LocalApiFailure => "Windows 원격 데스크톱 구성 요소를 호출하지 못했습니다.",
        _ => $"연결 설정 {result.FailedAssignment?.Interface}.{result.FailedAssignment?.Property}을(를) 원격 데스크톱 컨트롤에 적용하지 못했습니다.",
    }) + (result.FailureReason is { Length: > 0 } reason ? " " + reason : string.Empty)
       + (result.NativeError is { } code ? $" (0x{code:X8})" : string.Empty);
}
