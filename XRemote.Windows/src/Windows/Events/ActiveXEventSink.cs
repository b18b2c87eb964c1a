using System.Runtime.InteropServices;

namespace XRemote.Windows.Events;

/// <summary>
/// Receives the control's IMsTscAxEvents and turns each into a WindowsRdpEvent. Failures are
/// classified by WindowsRdpFailureClassifier; every event carries the server identity known at the
/// time.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class ActiveXEventSink(
    Action<WindowsRdpEvent> publish,
    Func<int> extendedDisconnectReason,
    Func<WindowsRdpReconnectContext, AutoReconnectContinueState>? reconnectPolicy,
    Func<string?> serverIdentity,
    Action<WindowsVirtualChannelMessage> received) : IMsTscAxEventsSink
{
    /// <summary>
    /// The server identity is read at every event, so events raised before a Server assignment
    /// carry null. The details callback fills kind-specific fields on a copy made with with.
    /// </summary>
    private void Publish(WindowsRdpEventKind kind, string message, Func<WindowsRdpEvent, WindowsRdpEvent>? details = null)
    {
        var value = new WindowsRdpEvent { Kind = kind, UserMessage = message, ServerIdentity = serverIdentity() };
        publish(details is null ? value : details(value));
    }

    public void OnConnecting() => Publish(WindowsRdpEventKind.Connecting, "원격 컴퓨터에 연결하는 중입니다.");

    public void OnConnected() => Publish(WindowsRdpEventKind.Connected, "원격 컴퓨터에 연결되었습니다.");

    public void OnLoginComplete() => Publish(WindowsRdpEventKind.LoginCompleted, "원격 컴퓨터에 로그인했습니다.");

    public void OnDisconnected(int disconnectReason)
    {
        // The extended reason is read from the control while the disconnect event is being
        // handled, before classification uses it.
        var extended = extendedDisconnectReason();
        var (kind, message) = WindowsRdpFailureClassifier.FromDisconnect(disconnectReason, extended);
        Publish(WindowsRdpEventKind.Disconnected, message, value => value with
        {
            Failure = kind, DiagnosticCode = disconnectReason, DiagnosticDetail = extended
        });
    }

    public void OnEnterFullScreenMode() => Publish(WindowsRdpEventKind.EnteredFullScreen, "전체 화면으로 전환했습니다.");

    public void OnLeaveFullScreenMode() => Publish(WindowsRdpEventKind.LeftFullScreen, "전체 화면을 끝냈습니다.");

    public void OnChannelReceivedData(string channelName, string channelData)
    {
        // The payload goes to the received callback first; the published event carries only the
        // channel name, never the data.
        received(new WindowsVirtualChannelMessage(channelName, channelData));
        Publish(WindowsRdpEventKind.VirtualChannelDataReceived, "가상 채널 데이터를 받았습니다.",
            value => value with { ChannelName = channelName });
    }

    public void OnRequestGoFullScreen() => Publish(WindowsRdpEventKind.FullScreenRequested, "원격 세션이 전체 화면을 요청했습니다.");

    public void OnRequestLeaveFullScreen() => Publish(WindowsRdpEventKind.LeaveFullScreenRequested, "원격 세션이 전체 화면 종료를 요청했습니다.");

    /// <summary>
    /// Warnings set no Failure, so listeners can tell them from failures by that field alone.
    /// </summary>
    public void OnWarning(int warningCode) => Publish(WindowsRdpEventKind.Warning, "원격 데스크톱 구성 요소가 경고를 보고했습니다.",
        value => value with { DiagnosticCode = warningCode });

    public void OnFatalError(int errorCode)
    {
        var (kind, message) = WindowsRdpFailureClassifier.FromFatalError(errorCode);
        Publish(WindowsRdpEventKind.FatalError, message, value => value with { Failure = kind, DiagnosticCode = errorCode });
    }

    public void OnRemoteDesktopSizeChange(int width, int height) => Publish(WindowsRdpEventKind.RemoteDesktopSizeChanged,
        "원격 화면 크기가 바뀌었습니다.", value => value with { Width = width, Height = height });

    public void OnRequestContainerMinimize() => Publish(WindowsRdpEventKind.ContainerMinimizeRequested, "원격 세션이 창 최소화를 요청했습니다.");

    /// <summary>
    /// Close is always allowed; the boundary waiting on a graceful close completes on this event.
    /// </summary>
    public void OnConfirmClose(out bool allowClose)
    {
        // The answer is assigned before listeners run, so nothing a listener does can change it.
        allowClose = true;
        Publish(WindowsRdpEventKind.CloseConfirmed, "연결 종료가 확인되었습니다.");
    }

    /// <summary>
    /// Without a policy the control keeps reconnecting on its own.
    /// </summary>
    public void OnAutoReconnecting(int disconnectReason, int attemptCount, out AutoReconnectContinueState continueState)
    {
        continueState = reconnectPolicy?.Invoke(new WindowsRdpReconnectContext(disconnectReason, attemptCount))
            ?? AutoReconnectContinueState.Automatic;
        // Here DiagnosticDetail holds the attempt count, not an extended disconnect reason.
        Publish(WindowsRdpEventKind.AutoReconnecting, "연결이 끊어져 다시 연결하는 중입니다.",
            value => value with { DiagnosticCode = disconnectReason, DiagnosticDetail = attemptCount });
    }

    public void OnAuthenticationWarningDisplayed() => Publish(WindowsRdpEventKind.AuthenticationWarningDisplayed, "서버 인증 경고가 표시되었습니다.");

    public void OnAuthenticationWarningDismissed() => Publish(WindowsRdpEventKind.AuthenticationWarningDismissed, "서버 인증 경고가 닫혔습니다.");

    /// <summary>
    /// Logon notifications are progress, not failures, and are passed on as warnings.
    /// </summary>
    public void OnLogonError(int errorCode)
    {
        if (WindowsRdpFailureClassifier.IsLogonNotification(errorCode))
        {
            Publish(WindowsRdpEventKind.Warning, "로그온 진행 상태를 받았습니다.", value => value with { DiagnosticCode = errorCode });
            return;
        }
        // Any other code, including -1 and 0, is a login failure classified by FromLogonError.
        var (kind, message) = WindowsRdpFailureClassifier.FromLogonError(errorCode);
        Publish(WindowsRdpEventKind.LoginFailed, message, value => value with { Failure = kind, DiagnosticCode = errorCode });
    }

    /// <summary>
    /// The three values are passed on raw; no unit conversion happens here.
    /// </summary>
    public void OnNetworkStatusChanged(uint qualityLevel, int bandwidth, int roundTripTime) => Publish(
        WindowsRdpEventKind.NetworkStatusChanged, "네트워크 상태가 바뀌었습니다.",
        value => value with { NetworkQualityLevel = qualityLevel, Bandwidth = bandwidth, RoundTripTime = roundTripTime });

    public void OnAutoReconnected() => Publish(WindowsRdpEventKind.AutoReconnected, "원격 컴퓨터에 다시 연결되었습니다.");

    /// <summary>
    /// This newer event publishes the same kind as OnAutoReconnecting but never consults the
    /// reconnect policy, as it has no out value.
    /// </summary>
    public void OnAutoReconnecting2(int disconnectReason, bool networkAvailable, int attemptCount, int maximumAttemptCount) => Publish(
        WindowsRdpEventKind.AutoReconnecting, "연결이 끊어져 다시 연결하는 중입니다.", value => value with
        {
            DiagnosticCode = disconnectReason, DiagnosticDetail = attemptCount,
            NetworkAvailable = networkAvailable, MaximumAttemptCount = maximumAttemptCount
        });
}
