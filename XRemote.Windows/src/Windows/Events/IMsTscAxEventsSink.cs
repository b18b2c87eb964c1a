/*
 * Dispatch interface through which the RDP control raises its events, and the kinds the program
 * sorts them into. ActiveXEventSubscription.Attach looks up the connection point by this
 * interface's Guid, so that Guid picks which event set the sink receives, and the control then
 * calls each member by its DispId.
 */
using System.Runtime.InteropServices;

namespace XRemote.Windows.Events;

[ComVisible(true)]
[Guid("336D5562-EFA8-482E-8CB3-C5C0FC7A7DB6")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface IMsTscAxEventsSink
{
    [DispId(1)]
    void OnConnecting();
    [DispId(2)]
    void OnConnected();
    [DispId(3)]
    void OnLoginComplete();
    [DispId(4)]
    void OnDisconnected(int disconnectReason);
    [DispId(5)]
    void OnEnterFullScreenMode();
    [DispId(6)]
    void OnLeaveFullScreenMode();
    [DispId(7)]
    void OnChannelReceivedData([MarshalAs(UnmanagedType.BStr)] string channelName, [MarshalAs(UnmanagedType.BStr)] string channelData);
    [DispId(8)]
    void OnRequestGoFullScreen();
    [DispId(9)]
    void OnRequestLeaveFullScreen();
    [DispId(11)]
    void OnWarning(int warningCode);
    /// <summary>
    /// Source order does not matter here, because the control reaches members by DispId, so 11 can
    /// come before 10.
    /// </summary>
    [DispId(10)]
    void OnFatalError(int errorCode);
    [DispId(12)]
    void OnRemoteDesktopSizeChange(int width, int height);
    [DispId(14)]
    void OnRequestContainerMinimize();
    /// <summary>
    /// The sink answers through this out value, which is marshaled as VARIANT_BOOL.
    /// </summary>
    [DispId(15)]
    void OnConfirmClose([MarshalAs(UnmanagedType.VariantBool)] out bool allowClose);
    /// <summary>
    /// continueState is written by the sink; its enum values are 0, 1 and 2 in declared order.
    /// </summary>
    [DispId(17)]
    void OnAutoReconnecting(int disconnectReason, int attemptCount, out AutoReconnectContinueState continueState);
    [DispId(18)]
    void OnAuthenticationWarningDisplayed();
    [DispId(19)]
    void OnAuthenticationWarningDismissed();
    [DispId(22)]
    void OnLogonError(int errorCode);
    [DispId(32)]
    void OnNetworkStatusChanged(uint qualityLevel, int bandwidth, int roundTripTime);
    [DispId(33)]
    void OnAutoReconnected();
    [DispId(34)]
    void OnAutoReconnecting2(int disconnectReason, [MarshalAs(UnmanagedType.VariantBool)] bool networkAvailable, int attemptCount, int maximumAttemptCount);
}

/// <summary>
/// Program-side event kinds with no fixed values, so they follow declaration order from 0.
/// </summary>
public enum WindowsRdpEventKind
{
    Connecting,
    Connected,
    LoginCompleted,
    LoginFailed,
    Warning,
    FatalError,
    Disconnected,
    NetworkStatusChanged,
    AutoReconnecting,
    AutoReconnected,
    RemoteDesktopSizeChanged,
    AuthenticationWarningDisplayed,
    AuthenticationWarningDismissed,
    EnteredFullScreen,
    LeftFullScreen,
    FullScreenRequested,
    LeaveFullScreenRequested,
    ContainerMinimizeRequested,
    VirtualChannelDataReceived,
    CloseConfirmed
}
