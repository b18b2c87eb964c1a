namespace XRemote.Windows.Events;

/// <summary>
/// Native disconnect state supplied to Remote Desktop reconnect policy.
/// </summary>
/// <param name="DisconnectReason">The Remote Desktop disconnect code.</param>
/// <param name="AttemptCount">The number of attempts observed by native code.</param>
public sealed record WindowsRdpReconnectContext(
    int DisconnectReason,
    int AttemptCount);
