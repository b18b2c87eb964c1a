/*
 * Enums for the hosted RDP control: which client interface generation was found, where a session
 * is in its life, and why it failed.
 */
namespace XRemote.Windows;

public enum ActiveXClientGeneration
{
    /// <summary>
    /// Unknown is 0, the default value; each other member equals the number in its name.
    /// </summary>
    Unknown = 0,
    MsRdpClient6 = 6,
    MsRdpClient7 = 7,
    MsRdpClient8 = 8,
    MsRdpClient9 = 9,
    MsRdpClient10 = 10,
    MsRdpClient11 = 11
}

public enum ActiveXSessionState
{
    Created,
    Prepared,
    Connecting,
    Connected,
    Disconnecting,
    Disconnected,
    Failed,
    Disposed
}

public enum ActiveXSessionFailure
{
    None,
    NotRegistered,
    InvalidParentWindow,
    ComActivationFailed,
    EventSubscriptionFailed,
    PropertyAssignmentFailed,
    PropertyInterfaceUnavailable,
    PropertyNotFound,
    PropertyValueRejected,
    ConnectFailed,
    LocalApiFailure
}
