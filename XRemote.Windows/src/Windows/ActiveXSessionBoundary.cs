/*
 * Wraps one remote desktop client adapter in a small state machine that callers drive in order:
 * Prepare stores the setting mapping, UseAutoLogonSecret may attach a secret, and ConnectAsync
 * then creates, configures, authenticates and connects the adapter inside one dispatched call.
 * Adapter events come back through OnRdpEvent, which updates State, records login, completes a
 * pending graceful close and checks the remote desktop size before forwarding each event. Resize
 * and Focus are posted without waiting, while the full-screen, virtual channel and remote program
 * calls return a failed result when no connected adapter exists. Flags shared across threads are
 * ints changed through Interlocked, so each one-time step happens once. DisposeAsync disconnects
 * if no close was requested, releases the adapter and then disposes the dispatcher.
 */
namespace XRemote.Windows;

using System.Threading;
using XRemote.Windows.Events;
using XRemote.Windows.Hosting;

/// <summary>
/// Owns one client adapter and sends every adapter call through the STA dispatcher. Prepare only
/// runs from Created and nothing here sets Created again, so an instance connects at most once.
/// </summary>
public sealed class ActiveXSessionBoundary : IAsyncDisposable
{
    /// <summary>
    /// Every adapter operation runs inside this dispatcher's InvokeAsync, and DisposeAsync disposes
    /// it last, after the adapter is released.
    /// </summary>
    private readonly IActiveXStaDispatcher _dispatcher;
    private readonly IActiveXHostAdapterFactory _factory;
    /// <summary>
    /// Set only inside ConnectAsync's dispatched delegate and cleared by ReleaseAdapter, so it is
    /// null before connecting and after release, which the public methods check first.
    /// </summary>
    private IActiveXHostAdapter? _adapter;
    /// <summary>
    /// Set by Prepare; ConnectAsync reads it with a null-forgiving operator because it only runs
    /// from the Prepared state.
    /// </summary>
    private ActiveXMappingResult? _mapping;
    /// <summary>
    /// 0 or 1; Exchange lets only the first DisposeAsync tear down, and every entry point and event
    /// handler checks it.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Shared by RequestClose and DisposeAsync so that only one of them issues Disconnect.
    /// </summary>
    private int _disconnectRequested;
    /// <summary>
    /// Set by the LoginCompleted event and never cleared; it gates remote program launch and
    /// desktop size reconciliation.
    /// </summary>
    private int _loginCompleted;
    /// <summary>
    /// Non-null only while one RequestGracefulCloseAsync call waits; a CloseConfirmed event
    /// completes it.
    /// </summary>
    private TaskCompletionSource<bool>? _closeConfirmation;
    /// <summary>
    /// Held between UseAutoLogonSecret and ConnectAsync, and is disposed whenever it is replaced,
    /// consumed or discarded.
    /// </summary>
    private ITransientSecret? _autoLogonSecret;
    /// <summary>
    /// Incremented by each Resize; a sync cycle stops once this differs from the version it started
    /// with.
    /// </summary>
    private int _resizeVersion;
    /// <summary>
    /// Static, so the setting is shared by all instances.
    /// </summary>
    internal static TimeSpan DisplaySyncSettleDelay { get; set; } =
        TimeSpan.FromMilliseconds(250);
    internal static TimeSpan DisplaySyncRetryDelay { get; set; } =
        TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// Up to four dispatched sync calls per cycle, and each Rejected outcome is followed by the
    /// retry delay.
    /// </summary>
    private const int DisplaySyncAttempts = 4;
    /// <summary>
    /// Per-dimension pixel slack: with 1920x1080 requested, an actual 1914x1080 counts as a match,
    /// while 1900x1080 (20 off) does not.
    /// </summary>
    private const int DisplaySizeTolerance = 8;
    /// <summary>
    /// Resize version that already received a mismatch retry, so reconciliation retries at most
    /// once per version.
    /// </summary>
    private int _mismatchRetryVersion;
    // Sizes are packed high=width and low=height.
    private long _requestedSize;

    /// <summary>
    /// Windows-only default wiring with a new STA dispatcher and the MsRdpClient11 host adapter
    /// factory.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public ActiveXSessionBoundary()
        : this(new ActiveXStaDispatcher(),
               new AtlRdpActiveXHostAdapterFactory(ActiveXClientGeneration.MsRdpClient11))
    {
    }

    public ActiveXSessionBoundary(IActiveXStaDispatcher dispatcher,
                                  IActiveXHostAdapterFactory factory)
    {
        _dispatcher = dispatcher;
        _factory = factory;
    }

    /// <summary>
    /// Written only by SetState, from caller threads and from adapter event handlers.
    /// </summary>
    public ActiveXSessionState State { get; private set; }

    public event EventHandler<ActiveXSessionState>? StateChanged;
    public event EventHandler<WindowsRdpEvent>? RdpEvent;
    public event EventHandler<WindowsVirtualChannelMessage>? VirtualChannelDataReceived;
    public event EventHandler<AppliedSettingsSnapshot>? AppliedSettingsObserved;

    /// <summary>
    /// Uses the uint cast so a height's sign bits cannot spill over the width; 1920x1080 packs as
    /// (1920 &lt;&lt; 32) | 1080. One long lets both values be swapped together through
    /// Interlocked.
    /// </summary>
    private static long PackSize(int width, int height) =>
        ((long)width << 32) | (uint)height;

    private static (int Width, int Height) UnpackSize(long value)
    {
        // The arithmetic shift recovers the width, and the unchecked truncation keeps the low 32
        // bits as the height.
        return ((int)(value >> 32), unchecked((int)value));
    }

    /// <summary>
    /// Each failed check throws and leaves State unchanged.
    /// </summary>
    public void Prepare(ActiveXMappingResult mapping)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        ArgumentNullException.ThrowIfNull(mapping);
        if (!mapping.CanConnect)
        {
            throw new InvalidOperationException(
                "Unsupported settings must be resolved before COM activation.");
        }
        if (State != ActiveXSessionState.Created)
            throw new InvalidOperationException($"Cannot prepare from {State}.");
        _mapping = mapping;
        SetState(ActiveXSessionState.Prepared);
    }

    /// <summary>
    /// Only allowed in Prepared; a second call disposes the earlier secret so that only the latest
    /// one is held.
    /// </summary>
    public void UseAutoLogonSecret(ITransientSecret secret)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        ArgumentNullException.ThrowIfNull(secret);
        if (State != ActiveXSessionState.Prepared)
        {
            throw new InvalidOperationException(
                $"Cannot attach an auto-logon secret from {State}.");
        }
        var previous = Interlocked.Exchange(ref _autoLogonSecret, secret);
        previous?.Dispose();
    }

    /// <summary>
    /// Takes the field and clears it in one step, then disposes the taken secret; it does nothing
    /// when no secret is held.
    /// </summary>
    private void DiscardAutoLogonSecret()
    {
        Interlocked.Exchange(ref _autoLogonSecret, null)?.Dispose();
    }

    public async ValueTask<ActiveXSessionResult> ConnectAsync(
        nint parentWindow, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // Checked before the state test and returns a failure without changing State, so the
        // session stays Prepared.
        if (parentWindow == 0)
        {
            return new ActiveXSessionResult(false,
                ActiveXSessionFailure.InvalidParentWindow);
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (State != ActiveXSessionState.Prepared)
            throw new InvalidOperationException($"Cannot connect from {State}.");
        // Set before dispatching, so RequestClose, triggered by cancellation, can move the state
        // to Disconnecting.
        SetState(ActiveXSessionState.Connecting);

        // When cancelled during connect, RequestClose acts only once _adapter is assigned; the
        // registration is removed when the method returns.
        using var registration = cancellationToken.Register(RequestClose);
        ActiveXSessionResult result;
        try
        {
            // The whole creation and connection sequence is one STA call. The first failing step
            // returns its result and skips later steps, and an adapter already stored is released
            // below.
            result = await _dispatcher.InvokeAsync(() =>
            {
                var creation = _factory.Create(parentWindow);
                if (!creation.Result.Succeeded) return creation.Result;
                // Handlers are attached before Configure and Connect so that events raised during
                // connection are observed.
                _adapter = creation.Adapter;
                _adapter.RdpEvent += OnRdpEvent;
                _adapter.VirtualChannelDataReceived += OnVirtualChannelDataReceived;
                _adapter.AppliedSettingsObserved += OnAppliedSettingsObserved;

                var configure = _adapter.Configure(_mapping!.Assignments);
                if (!configure.Succeeded) return configure;
                // Taken out of the field so the using block disposes it right after use. If
                // Configure fails first, the secret stays in the field and the finally block
                // discards it.
                var secret = Interlocked.Exchange(ref _autoLogonSecret, null);
                if (secret is not null)
                {
                    using (secret)
                    {
                        var auth = _adapter.SetAutoLogonPassword(secret);
                        if (!auth.Succeeded) return auth;
                    }
                }
                return _adapter.Connect();
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cleanup runs with CancellationToken.None so it cannot itself be cancelled; State is
            // not changed here before rethrowing.
            await _dispatcher.InvokeAsync(() =>
            {
                ReleaseAdapter();
                return 0;
            }, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Never retain decrypted connection material beyond the one
            // dispatch that consumes it. Cancellation/shutdown paths must
            // not leave the secret sitting in the session boundary.
            DiscardAutoLogonSecret();
        }
        // The dispatched call may finish after the token fired, so that case is also treated as
        // cancellation: close, release and throw.
        if (cancellationToken.IsCancellationRequested)
        {
            RequestClose();
            await _dispatcher.InvokeAsync(() =>
            {
                ReleaseAdapter();
                return 0;
            }, CancellationToken.None).ConfigureAwait(false);
            throw new OperationCanceledException(cancellationToken);
        }
        // The adapter is released before State becomes Failed, so StateChanged subscribers never
        // see Failed with an adapter still held.
        if (!result.Succeeded)
        {
            await _dispatcher.InvokeAsync(() =>
            {
                ReleaseAdapter();
                return 0;
            }, CancellationToken.None).ConfigureAwait(false);
        }
        SetState(result.Succeeded
            ? ActiveXSessionState.Connected
            : ActiveXSessionState.Failed);
        return result;
    }

    /// <summary>
    /// Returns without effect when disposed, before an adapter exists, or after a close was already
    /// requested; the disconnect is posted and not awaited.
    /// </summary>
    public void RequestClose()
    {
        if (_disposed != 0 || _adapter is null ||
            Interlocked.Exchange(ref _disconnectRequested, 1) != 0)
        {
            return;
        }
        _ = _dispatcher.InvokeAsync<int>(() =>
        {
            // Moves to Disconnecting only from active states, so Failed or Disconnected is not
            // overwritten.
            if (State is ActiveXSessionState.Connecting
                or ActiveXSessionState.Connected)
            {
                SetState(ActiveXSessionState.Disconnecting);
            }
            _adapter!.Disconnect();
            return 0;
        }, CancellationToken.None);
    }

    /// <summary>
    /// Ignored before the adapter exists; otherwise it bumps the version, stores the size, posts
    /// the resize and starts a settle cycle without awaiting it.
    /// </summary>
    public void Resize(int pixelWidth, int pixelHeight)
    {
        if (_disposed != 0 || _adapter is null) return;
        var version = Interlocked.Increment(ref _resizeVersion);
        // A resize supersedes the previous one; an older sync cycle stops
        // once it sees a newer version.
        Interlocked.Exchange(
            ref _requestedSize, PackSize(pixelWidth, pixelHeight));
        _ = _dispatcher.InvokeAsync<int>(() =>
        {
            _adapter?.Resize(pixelWidth, pixelHeight);
            return 0;
        }, CancellationToken.None);
        // false selects the shorter settle delay for the first cycle.
        _ = SyncDisplayWhenSettledAsync(version, pixelWidth, pixelHeight, false);
    }

    /// <summary>
    /// Background retry loop whose exceptions from a disposed or cancelled dispatcher are
    /// swallowed, because nothing awaits it. Any outcome other than Rejected ends the cycle.
    /// </summary>
    private async Task SyncDisplayWhenSettledAsync(
        int version, int width, int height, bool mismatchRetry)
    {
        try
        {
            await Task.Delay(mismatchRetry
                ? DisplaySyncRetryDelay
                : DisplaySyncSettleDelay).ConfigureAwait(false);
            for (int attempt = 1; attempt <= DisplaySyncAttempts; attempt++)
            {
                if (_disposed != 0 ||
                    Volatile.Read(ref _resizeVersion) != version)
                {
                    return;
                }
                // Passes true on the fourth attempt, so the adapter knows no further retry
                // follows.
                bool last = attempt == DisplaySyncAttempts;
                // After ReleaseAdapter the null adapter yields NotApplicable, which ends the loop.
                var outcome = await _dispatcher.InvokeAsync(() =>
                    _adapter?.SyncDisplaySettings(width, height, last) ??
                    DisplaySyncOutcome.NotApplicable, CancellationToken.None)
                    .ConfigureAwait(false);
                if (outcome != DisplaySyncOutcome.Rejected)
                {
                    return;
                }
                await Task.Delay(DisplaySyncRetryDelay).ConfigureAwait(false);
            }
        }
        catch (ObjectDisposedException)
        {
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Focus()
    {
        // Posted and not awaited, so callers get no result.
        if (_disposed != 0 || _adapter is null) return;
        _ = _dispatcher.InvokeAsync<int>(() =>
        {
            _adapter?.Focus();
            return 0;
        }, CancellationToken.None);
    }

    // The COM object stays confined to its STA.
    public ValueTask<ActiveXSessionResult> SetFullScreenAsync(
        bool enabled, CancellationToken cancellationToken)
    {
        // Gate checked on the caller thread; the delegate then reads _adapter again on the STA.
        if (_disposed != 0 || _adapter is null ||
            State != ActiveXSessionState.Connected)
        {
            return ValueTask.FromResult(new ActiveXSessionResult(false,
                ActiveXSessionFailure.LocalApiFailure));
        }
        return _dispatcher.InvokeAsync(() =>
            _adapter.SetFullScreen(enabled), cancellationToken);
    }

    public ValueTask<ActiveXSessionResult> SendOnVirtualChannelAsync(
        string channelName, string data, CancellationToken cancellationToken)
    {
        if (_disposed != 0 || _adapter is null ||
            State != ActiveXSessionState.Connected)
        {
            return ValueTask.FromResult(new ActiveXSessionResult(false,
                ActiveXSessionFailure.LocalApiFailure));
        }
        // State is checked first, so a session that is not connected reports LocalApiFailure even
        // for bad input; the length limit counts string characters.
        if (!StaticVirtualChannelContract.IsValidName(channelName) ||
            data is null || data.Length > StaticVirtualChannelContract.MaximumPayloadLength)
        {
            return ValueTask.FromResult(new ActiveXSessionResult(false,
                ActiveXSessionFailure.PropertyValueRejected));
        }
        return _dispatcher.InvokeAsync(() =>
            _adapter.SendOnVirtualChannel(channelName, data), cancellationToken);
    }

    public ValueTask<ActiveXSessionResult> StartRemoteProgramAsync(
        RemoteProgramLaunchRequest request, CancellationToken cancellationToken)
    {
        // A null request throws before any state check, even after disposal.
        ArgumentNullException.ThrowIfNull(request);
        if (_disposed != 0 || _adapter is null ||
            State != ActiveXSessionState.Connected ||
            Volatile.Read(ref _loginCompleted) == 0)
        {
            return ValueTask.FromResult(new ActiveXSessionResult(false,
                ActiveXSessionFailure.LocalApiFailure));
        }
        if (!request.IsValid)
        {
            return ValueTask.FromResult(new ActiveXSessionResult(false,
                ActiveXSessionFailure.PropertyValueRejected));
        }
        return _dispatcher.InvokeAsync(() =>
            _adapter.StartRemoteProgram(request), cancellationToken);
    }

    /// <summary>
    /// Returns true when there is nothing to close. Otherwise the adapter is asked to close;
    /// AlreadyClosed returns at once, while WaitForEvents waits for CloseConfirmed up to the
    /// timeout. A timeout or any other status falls through to a forced Disconnect.
    /// </summary>
    public async ValueTask<bool> RequestGracefulCloseAsync(
        TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (_disposed != 0 || _adapter is null ||
            State is ActiveXSessionState.Disconnected
                  or ActiveXSessionState.Failed)
        {
            return true;
        }
        // Accepts only timeouts above zero and up to 30 seconds.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(30))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        // Asynchronous continuations keep OnRdpEvent's TrySetResult from running this method's
        // remainder inline on the event thread.
        var confirmation = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Only one graceful close may wait at a time; a concurrent call returns false without
        // contacting the adapter.
        if (Interlocked.CompareExchange(
                ref _closeConfirmation, confirmation, null) is not null)
        {
            return false;
        }
        try
        {
            var status = await _dispatcher.InvokeAsync(() =>
                _adapter.RequestGracefulClose(), cancellationToken).ConfigureAwait(false);
            if (status == ActiveXCloseRequestStatus.AlreadyClosed) return true;
            if (status == ActiveXCloseRequestStatus.WaitForEvents)
            {
                try
                {
                    // Cancellation of the wait propagates as OperationCanceledException, and the
                    // finally block still clears the slot.
                    return await confirmation.Task
                        .WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                }
            }
            await _dispatcher.InvokeAsync(() =>
            {
                _adapter?.Disconnect();
                return 0;
            }, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        finally
        {
            // Clears the slot only if it still holds this call's source.
            Interlocked.CompareExchange(ref _closeConfirmation, null, confirmation);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Runs before the disposed check, so repeated calls still discard a secret attached in
        // between.
        DiscardAutoLogonSecret();
        // Setting the flag first makes event handlers and public methods ignore work during
        // teardown.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            await _dispatcher.InvokeAsync(() =>
            {
                // Skips Disconnect when RequestClose already issued it.
                if (_adapter is not null &&
                    Interlocked.Exchange(ref _disconnectRequested, 1) == 0)
                {
                    _adapter.Disconnect();
                }
                ReleaseAdapter();
                return 0;
            }, CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            // In finally so the dispatcher is disposed and Disposed is set even when the STA
            // cleanup throws.
            await _dispatcher.DisposeAsync().ConfigureAwait(false);
            SetState(ActiveXSessionState.Disposed);
        }
    }

    /// <summary>
    /// Raises StateChanged synchronously on whichever thread changes the state.
    /// </summary>
    private void SetState(ActiveXSessionState value)
    {
        State = value;
        StateChanged?.Invoke(this, value);
    }

    // A Resize is only a request. After login, compare the client's actual
    // desktop size with it and retry the display sync at most once per resize.
    private void ReconcileRemoteDesktopSize(WindowsRdpEvent value)
    {
        // Needs both reported dimensions and a completed login.
        if (value is not { Width: int actualWidth, Height: int actualHeight } ||
            Volatile.Read(ref _loginCompleted) == 0)
        {
            return;
        }
        var requested = UnpackSize(Interlocked.Read(ref _requestedSize));
        // A packed value of zero means no Resize has happened yet, so there is nothing to compare.
        if (requested.Width <= 0 || requested.Height <= 0) return;
        if (Math.Abs(requested.Width - actualWidth) <= DisplaySizeTolerance &&
            Math.Abs(requested.Height - actualHeight) <= DisplaySizeTolerance)
        {
            return;
        }
        int version = Volatile.Read(ref _resizeVersion);
        // For example, with version 3, the first mismatch stores 3 and retries, and a later
        // mismatch finds 3 already stored and stops.
        if (Interlocked.Exchange(ref _mismatchRetryVersion, version) == version)
        {
            return; // a persistent mismatch may retry at most once
        }
        _ = SyncDisplayWhenSettledAsync(
            version, requested.Width, requested.Height, true);
    }

    /// <summary>
    /// Completes any pending close confirmation and updates State before subscribers receive the
    /// event, so they see the new state.
    /// </summary>
    private void OnRdpEvent(object? sender, WindowsRdpEvent value)
    {
        if (_disposed != 0) return;
        if (value.Kind == WindowsRdpEventKind.CloseConfirmed)
            _closeConfirmation?.TrySetResult(true);
        switch (value.Kind)
        {
            case WindowsRdpEventKind.Connecting:
                SetState(ActiveXSessionState.Connecting);
                break;
            case WindowsRdpEventKind.Connected:
            case WindowsRdpEventKind.AutoReconnected:
                SetState(ActiveXSessionState.Connected);
                break;
            case WindowsRdpEventKind.LoginCompleted:
                Interlocked.Exchange(ref _loginCompleted, 1);
                SetState(ActiveXSessionState.Connected);
                break;
            case WindowsRdpEventKind.LoginFailed:
            case WindowsRdpEventKind.FatalError:
                SetState(ActiveXSessionState.Failed);
                break;
            case WindowsRdpEventKind.Disconnected:
                SetState(ActiveXSessionState.Disconnected);
                break;
            case WindowsRdpEventKind.RemoteDesktopSizeChanged:
                ReconcileRemoteDesktopSize(value);
                break;
        }
        RdpEvent?.Invoke(this, value);
    }

    /// <summary>
    /// Handlers are detached before Dispose so no events reach this instance afterwards; a second
    /// call finds null and returns.
    /// </summary>
    private void ReleaseAdapter()
    {
        if (_adapter is null) return;
        _adapter.RdpEvent -= OnRdpEvent;
        _adapter.VirtualChannelDataReceived -= OnVirtualChannelDataReceived;
        _adapter.AppliedSettingsObserved -= OnAppliedSettingsObserved;
        _adapter.Dispose();
        _adapter = null;
    }

    private void OnVirtualChannelDataReceived(
        object? sender, WindowsVirtualChannelMessage value)
    {
        // Events arriving after disposal are dropped.
        if (_disposed == 0) VirtualChannelDataReceived?.Invoke(this, value);
    }

    private void OnAppliedSettingsObserved(
        object? sender, AppliedSettingsSnapshot value)
    {
        if (_disposed == 0) AppliedSettingsObserved?.Invoke(this, value);
    }
}
