namespace XRemote.Windows.Events;

public enum AutoReconnectContinueState
{
    Automatic,
    Stop,
    Manual
}

/// <summary>
/// The cookie from Advise is the only handle for Unadvise, so it must be kept until unsubscribing.
/// </summary>
public interface IActiveXConnectionPoint
{
    void Advise(object sink, out int cookie);
    void Unadvise(int cookie);
}
