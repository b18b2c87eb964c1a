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

/// <summary>
/// One Advise of an event sink on the control's IMsTscAxEvents connection point; Dispose
/// unadvises with the kept cookie, once.
/// </summary>
public sealed class ActiveXEventSubscription : IDisposable
{
    private IActiveXConnectionPoint? _point;
    private readonly int _cookie;

    private ActiveXEventSubscription(IActiveXConnectionPoint point, int cookie)
    {
        _point = point;
        _cookie = cookie;
    }

    /// <summary>
    /// Finds the control's connection point for IMsTscAxEvents and advises the sink on it. A control
    /// that is no connection point container throws InvalidOperationException; a failed lookup or
    /// Advise throws COMException.
    /// </summary>
    public static ActiveXEventSubscription Attach(object control, IMsTscAxEventsSink sink)
    {
        ArgumentNullException.ThrowIfNull(control);
        if (control is not System.Runtime.InteropServices.ComTypes.IConnectionPointContainer container)
        {
            throw new InvalidOperationException("The RDP control exposes no connection points.");
        }
        var events = typeof(IMsTscAxEventsSink).GUID;
        container.FindConnectionPoint(ref events, out var point);
        return Attach(new ComConnectionPoint(point), (object)sink);
    }

    public static ActiveXEventSubscription Attach(IActiveXConnectionPoint point, object sink)
    {
        ArgumentNullException.ThrowIfNull(point);
        ArgumentNullException.ThrowIfNull(sink);
        point.Advise(sink, out var cookie);
        return new ActiveXEventSubscription(point, cookie);
    }

    public void Dispose() => Interlocked.Exchange(ref _point, null)?.Unadvise(_cookie);

    private sealed class ComConnectionPoint(System.Runtime.InteropServices.ComTypes.IConnectionPoint point) : IActiveXConnectionPoint
    {
        public void Advise(object sink, out int cookie) => point.Advise(sink, out cookie);

        public void Unadvise(int cookie) => point.Unadvise(cookie);
    }
}
