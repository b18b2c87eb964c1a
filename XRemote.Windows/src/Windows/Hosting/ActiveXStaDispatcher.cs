/*
 * Runs queued delegates on one background STA thread that also pumps Windows messages, so ActiveX
 * controls created there stay on the thread that owns them. InvokeAsync wraps each delegate so
 * that its result, exception or cancellation completes a task the caller awaits. Run alternates
 * between taking at most one queued item and draining all pending messages. DisposeAsync stops new
 * work and, from any other thread, waits for the loop to end.
 */
using System.Collections.Concurrent;
using XRemote.Diagnostics;

namespace XRemote.Windows.Hosting;

/// <summary>
/// STA thread and Windows message loop for ActiveX ownership.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class ActiveXStaDispatcher : IActiveXStaDispatcher, IAsyncDisposable
{
    /// <summary>
    /// InvokeAsync adds to this queue and Run takes from it; after CompleteAdding and once the
    /// queue is empty, IsCompleted ends the loop.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private int _disposed;

    public ActiveXStaDispatcher()
    {
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "xRemote RDP ActiveX STA",
        };
        // The apartment state has to be set before Start, which is why these two calls come in
        // this order.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    /// <summary>
    /// Marshals work onto the STA thread.
    /// </summary>
    public ValueTask<T> InvokeAsync<T>(
        Func<T> action,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        cancellationToken.ThrowIfCancellationRequested();
        // Asynchronous continuations keep the caller's code after await from running inline on the
        // STA thread, where it would stall message pumping.
        var completion = new TaskCompletionSource<T>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            // The token is checked again when the item runs, so cancelling while the item waits in
            // the queue skips the action.
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
            }
            else
            {
                try { completion.TrySetResult(action()); }
                catch (Exception exception) { completion.TrySetException(exception); }
            }
        });
        return new ValueTask<T>(completion.Task);
    }

    private void Run()
    {
        const uint PM_REMOVE = 1;
        while (!_queue.IsCompleted)
        {
            // The 10 ms timeout lets the loop keep pumping messages even while no work is queued.
            if (_queue.TryTake(out var work, millisecondsTimeout: 10))
            {
                work();
            }

            while (NativeMethods.PeekMessage(
                out var message,
                IntPtr.Zero,
                0,
                0,
                PM_REMOVE))
            {
                NativeMethods.TranslateMessage(in message);
                NativeMethods.DispatchMessage(in message);
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _queue.CompleteAdding();
            // Disposing from the STA thread itself skips Join, which would otherwise wait on its
            // own thread forever, and leaves the queue to the loop that is still draining it.
            if (!ReferenceEquals(Thread.CurrentThread, _thread))
            {
                _thread.Join();
                _queue.Dispose();
            }
        }

        return ValueTask.CompletedTask;
    }
}
