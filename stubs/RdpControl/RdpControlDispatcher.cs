// Stand-in for the single-threaded apartment and Windows message pump that host the RDP ActiveX
// control (ActiveXStaDispatcher): one dedicated thread runs the queued work in order, and the
// control it hosts posts its events back onto the same thread.
using System.Collections.Concurrent;
using XRemote.Windows.Hosting;

namespace RdpControl;

public sealed class RdpControlDispatcher : IActiveXStaDispatcher
{
    [ThreadStatic] private static RdpControlDispatcher? current;
    private readonly BlockingCollection<Action> queue = new();
    private readonly Thread thread;
    private int disposed;

    public RdpControlDispatcher()
    {
        thread = new Thread(Run) { IsBackground = true, Name = "xRemote RDP control stand-in" };
        thread.Start();
    }

    /// <summary>The dispatcher whose thread is running the caller, or null off such a thread.</summary>
    internal static RdpControlDispatcher? Current => current;

    public ValueTask<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(disposed != 0, this);
        cancellationToken.ThrowIfCancellationRequested();
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        queue.Add(() =>
        {
            if (cancellationToken.IsCancellationRequested) completion.TrySetCanceled(cancellationToken);
            else
            {
                try { completion.TrySetResult(action()); }
                catch (Exception exception) { completion.TrySetException(exception); }
            }
        });
        return new ValueTask<T>(completion.Task);
    }

    /// <summary>Queues an event of the hosted control; once the pump has stopped it is dropped, as a
    /// message posted to a destroyed window is.</summary>
    internal void Post(Action work)
    {
        try { queue.Add(work); }
        catch (Exception exception) when (exception is InvalidOperationException or ObjectDisposedException) { }
    }

    private void Run()
    {
        current = this;
        foreach (var work in queue.GetConsumingEnumerable()) work();
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 0)
        {
            queue.CompleteAdding();
            if (!ReferenceEquals(Thread.CurrentThread, thread)) thread.Join();
            queue.Dispose();
        }
        return ValueTask.CompletedTask;
    }
}
