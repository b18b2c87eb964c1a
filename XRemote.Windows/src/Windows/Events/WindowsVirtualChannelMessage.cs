namespace XRemote.Windows.Events;

/// <summary>
/// Contains a message received on a negotiated Remote Desktop virtual channel.
/// The Windows adapter does not parse or validate the channel-specific payload.
/// </summary>
/// <param name="ChannelName">The requested virtual channel name.</param>
/// <param name="Data">The text payload produced by the native RDP client.</param>
public sealed record WindowsVirtualChannelMessage(string ChannelName, string Data)
{
    /// <summary>
    /// Describes the message by channel name and payload length without
    /// exposing the payload itself.
    /// </summary>
    public override string ToString()
        => $"Virtual channel '{ChannelName}' ({Data.Length} UTF-16 code units)";
}
