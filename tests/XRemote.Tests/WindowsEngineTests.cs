/*
 * Tests the Windows ActiveX engine pieces: mapping connection options to control property
 * assignments for a client generation, classifying disconnect, logon and fatal codes, probing
 * registered generations, and driving a session boundary through its life. The private doubles
 * make that boundary deterministic. InlineDispatcher runs each action on the caller under a lock,
 * AdapterFactory returns the one FakeAdapter it was given, and FakeAdapter records configuration,
 * secrets, sizes and disconnects and raises its events synchronously. The session test follows the
 * order the boundary needs: Prepare a mapping, hand over the auto-logon secret, connect, then
 * resize, close and dispose.
 */
using XRemote.Abstractions;
using XRemote.Windows;
using XRemote.Windows.Events;
using XRemote.Windows.Hosting;

namespace XRemote.Tests;

public sealed class WindowsEngineTests
{
    /// <summary>
    /// Port 3390 differs from the usual RDP port 3389, so the RDPPort assignment shows the
    /// endpoint's port is passed through.
    /// </summary>
    private static readonly RdpEndpoint Endpoint = new() { CanonicalUri = "rdp://host.example:3390", Host = "host.example", Port = 3390 };

    [Fact]
    public void Options_map_to_ActiveX_assignments_and_an_option_the_generation_cannot_honour_blocks_the_connect()
    {
        var mapper = new ActiveXConnectionOptionMapper();
        var current = mapper.Map(Endpoint, "alice", new ConnectionOptions(), WindowsRdpCapabilities.For(ActiveXClientGeneration.MsRdpClient11));
        Assert.True(current.CanConnect);
        Assert.Contains(new ActiveXPropertyAssignment("IMsRdpClient", "Server", "host.example"), current.Assignments);
        Assert.Contains(new ActiveXPropertyAssignment("IMsRdpClientAdvancedSettings", "RDPPort", 3390), current.Assignments);
        Assert.Contains(new ActiveXPropertyAssignment("IMsRdpClient", "UserName", "alice"), current.Assignments);
        Assert.Contains(new ActiveXPropertyAssignment("IMsRdpClient9Method", "DynamicResolution", true), current.Assignments);
        // Capture is off by default and the control is told so; a capture request is passed on, or
        // reported by a generation without capture.
        Assert.Contains(new ActiveXPropertyAssignment("IMsRdpClientAdvancedSettings", "AudioCaptureRedirectionMode", false), current.Assignments);
        var capture = new ConnectionOptions { Redirection = new RedirectionOptions { AudioCaptureMode = AudioCaptureMode.RedirectToRemote } };
        Assert.Contains(new ActiveXPropertyAssignment("IMsRdpClientAdvancedSettings", "AudioCaptureRedirectionMode", true),
            mapper.Map(Endpoint, "alice", capture, WindowsRdpCapabilities.For(ActiveXClientGeneration.MsRdpClient11)).Assignments);
        Assert.Contains(mapper.Map(Endpoint, "alice", capture, WindowsRdpCapabilities.For(ActiveXClientGeneration.MsRdpClient7)).Unsupported,
            item => item.SettingPath == "Redirection.AudioCaptureMode");

        // With default options the MsRdpClient8 generation yields exactly one unsupported setting,
        // dynamic resolution, and that alone makes CanConnect false. MsRdpClient11 honours the
        // same setting as a DynamicResolution assignment.
        var older = mapper.Map(Endpoint, "alice", new ConnectionOptions(), WindowsRdpCapabilities.For(ActiveXClientGeneration.MsRdpClient8));
        Assert.False(older.CanConnect);
        Assert.Equal("Display.DynamicResolution", Assert.Single(older.Unsupported).SettingPath);
        var boundary = new ActiveXSessionBoundary(new InlineDispatcher(), new AdapterFactory(new FakeAdapter()));
        // Prepare refuses a mapping that cannot connect by throwing, rather than by returning a
        // failure result.
        Assert.Throws<InvalidOperationException>(() => boundary.Prepare(older));
    }

    [Fact]
    public void Disconnect_reasons_logon_errors_and_fatal_errors_are_classified()
    {
        // The same disconnect reason 260 is refined by the second argument: extended reason 2
        // classifies as RemoteDisconnected, while 5 selects a specific message.
        Assert.Equal(FailureKind.RemoteDisconnected, WindowsRdpFailureClassifier.FromDisconnect(260, 2).Kind);
        Assert.StartsWith("다른 연결이 같은 사용자로", WindowsRdpFailureClassifier.FromDisconnect(260, 5).Message);
        Assert.Equal(FailureKind.PolicyDenied, WindowsRdpFailureClassifier.FromDisconnect(3335, 0).Kind);
        Assert.Equal(FailureKind.AuthenticationFailed, WindowsRdpFailureClassifier.FromLogonError(unchecked((int)0xC000006D)).Kind);
        Assert.Equal(FailureKind.PolicyDenied, WindowsRdpFailureClassifier.FromLogonError(1).Kind);
        Assert.True(WindowsRdpFailureClassifier.IsLogonNotification(-2) && !WindowsRdpFailureClassifier.IsLogonNotification(0));
        Assert.Equal(FailureKind.TimedOut, WindowsRdpFailureClassifier.FromFatalError(unchecked((int)0x800705B4)).Kind);
        Assert.Equal(FailureKind.LocalApiFailure, WindowsRdpFailureClassifier.FromFatalError(42).Kind);

        // The control's event sink classifies a disconnect with the extended reason it reads.
        var events = new List<WindowsRdpEvent>();
        // The sink is given a reader that reports extended reason 0. So OnDisconnected(260)
        // classifies as NetworkUnavailable, not the RemoteDisconnected that extended reason 2
        // gives above, and the event carries the identity from the serverIdentity callback.
        var sink = new ActiveXEventSink(events.Add, () => 0, null, serverIdentity: () => "host.example", received: _ => { });
        sink.OnDisconnected(260);
        // Code -2 is a logon notification, so the sink reports it as a warning with no failure
        // kind instead of as a logon error.
        sink.OnLogonError(-2);
        Assert.Equal((WindowsRdpEventKind.Disconnected, FailureKind.NetworkUnavailable, "host.example"), (events[0].Kind, events[0].Failure, events[0].ServerIdentity));
        Assert.Equal((WindowsRdpEventKind.Warning, (FailureKind?)null), (events[1].Kind, events[1].Failure));
    }

    [Fact]
    public void The_newest_registered_generation_decides_the_capability_map()
    {
        var probe = new ActiveXCapabilityProbe();
        // With two class ids registered, the probe settles on MsRdpClient9. At that generation
        // dynamic resolution needs a runtime probe, so the common summary reports it off while
        // gateway is on.
        var registered = probe.Probe(new Registrations("{54D38BF7-B1EF-4479-9674-1BD6EA465258}", "{A0C63C30-F08D-4AB4-907C-34905D770C7D}"));
        Assert.Equal(ActiveXClientGeneration.MsRdpClient9, registered.Generation);
        Assert.Equal(RdpFeatureSupport.RequiresRuntimeProbe, registered[RdpFeature.DynamicResolution]);
        Assert.Equal(RdpFeatureSupport.Unsupported, registered[RdpFeature.RemoteCredentialGuard]);
        Assert.True(registered.Common.Gateway && !registered.Common.DynamicResolution);

        // With nothing registered the generation is Unknown and full screen is unsupported, yet
        // monitor enumeration still reports Supported even without a control.
        var none = probe.Probe(new Registrations());
        Assert.Equal(ActiveXClientGeneration.Unknown, none.Generation);
        Assert.Equal(RdpFeatureSupport.Unsupported, none[RdpFeature.FullScreen]);
        Assert.Equal(RdpFeatureSupport.Supported, none[RdpFeature.MonitorEnumeration]);
    }

    [Fact]
    public async Task Session_boundary_connects_follows_events_resizes_closes_gracefully_and_disposes()
    {
        var adapter = new FakeAdapter();
        var dispatcher = new InlineDispatcher();
        var boundary = new ActiveXSessionBoundary(dispatcher, new AdapterFactory(adapter));
        var mapping = new ActiveXConnectionOptionMapper().Map(Endpoint, "", new ConnectionOptions(), WindowsRdpCapabilities.For(ActiveXClientGeneration.MsRdpClient11));
        boundary.Prepare(mapping);
        var secret = new Secret();
        // The secret is handed over before connecting. After ConnectAsync the adapter holds that
        // same instance, and the boundary has already disposed it.
        boundary.UseAutoLogonSecret(secret);

        var result = await boundary.ConnectAsync(1, CancellationToken.None);
        Assert.True(result.Succeeded);
        Assert.Equal(ActiveXSessionState.Connected, boundary.State);
        // Assert.Same checks that the boundary passes the mapping's own assignment list to
        // Configure.
        Assert.Same(mapping.Assignments, adapter.Configured);
        Assert.Same(secret, adapter.Secret);
        Assert.True(secret.Disposed);

        adapter.Raise(WindowsRdpEventKind.LoginCompleted);
        // A fatal error after login moves the state to Failed. The Connected event raised
        // afterwards has no assertion, so the test only requires the boundary to take a late event
        // without throwing.
        adapter.Raise(WindowsRdpEventKind.FatalError);
        Assert.Equal(ActiveXSessionState.Failed, boundary.State);
        adapter.Raise(WindowsRdpEventKind.Connected);

        boundary.Resize(1600, 900);
        Assert.Equal((1600, 900), adapter.Resized);
        // Resize reaches the adapter at once, but the display sync is awaited on a task with a
        // five-second limit, since the boundary need not run it before Resize returns.
        Assert.Equal((1600, 900), await adapter.Synced.Task.WaitAsync(TimeSpan.FromSeconds(5)));

        // With WaitForEvents the fake raises CloseConfirmed inside RequestGracefulClose, so the
        // close succeeds without the boundary calling Disconnect.
        adapter.CloseStatus = ActiveXCloseRequestStatus.WaitForEvents;
        Assert.True(await boundary.RequestGracefulCloseAsync(TimeSpan.FromSeconds(5), CancellationToken.None));
        Assert.Equal(0, adapter.Disconnects);

        await boundary.DisposeAsync();
        // Disposal disconnects exactly once and disposes both the adapter and the dispatcher.
        Assert.Equal((1, true, true), (adapter.Disconnects, adapter.Disposed, dispatcher.Disposed));
        Assert.Equal(ActiveXSessionState.Disposed, boundary.State);
    }

    private sealed class Registrations(params string[] registered) : IActiveXRegistrationSource
    {
        /// <summary>
        /// Each call parses every registered string afresh, so a malformed id throws
        /// FormatException from Guid.Parse.
        /// </summary>
        public bool IsRegistered(Guid classId) => registered.Select(Guid.Parse).Contains(classId);
    }

    private sealed class InlineDispatcher : IActiveXStaDispatcher
    {
        public bool Disposed { get; private set; }

        public ValueTask<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Cancellation is checked before the action runs. The lock on the instance keeps
            // concurrent actions from overlapping, as a single STA thread would.
            lock (this) return ValueTask.FromResult(action());
        }

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    internal sealed class AdapterFactory(IActiveXHostAdapter adapter) : IActiveXHostAdapterFactory
    {
        /// <summary>
        /// Every Create reports success with the same adapter, whatever parent window is passed.
        /// </summary>
        public ActiveXHostCreation Create(nint parentWindow) => new(ActiveXSessionResult.Success, adapter);
    }

    private sealed class Secret : ITransientSecret
    {
        public bool Disposed { get; private set; }
        public int Length => 6;
        /// <summary>
        /// Length 6 matches the byte count of the UTF-8 literal passed to the consumer.
        /// </summary>
        public void UseBytes(SecretBytesConsumer consumer) => consumer("secret"u8);
        public void Dispose() => Disposed = true;
    }

    internal sealed class FakeAdapter : IActiveXHostAdapter
    {
        public IReadOnlyList<ActiveXPropertyAssignment>? Configured;
        public ITransientSecret? Secret;
        public (int, int) Resized;
        /// <summary>
        /// TrySetResult keeps only the first synced size, so later syncs do not throw and the test
        /// sees the first one.
        /// </summary>
        public readonly TaskCompletionSource<(int, int)> Synced = new();
        public ActiveXCloseRequestStatus CloseStatus = ActiveXCloseRequestStatus.CanProceed;
        public int Disconnects;
        public readonly List<bool> FullScreenSets = [];
        public bool Disposed;

        public event EventHandler<WindowsRdpEvent>? RdpEvent;
        /// <summary>
        /// Empty accessors drop any subscriber, so these two events never fire from this fake.
        /// </summary>
        public event EventHandler<WindowsVirtualChannelMessage>? VirtualChannelDataReceived { add { } remove { } }
        public event EventHandler<AppliedSettingsSnapshot>? AppliedSettingsObserved { add { } remove { } }
        public nint NativeHandle => 2;

        public void Raise(WindowsRdpEventKind kind) => RdpEvent?.Invoke(this, new WindowsRdpEvent { Kind = kind, UserMessage = kind.ToString() });

        public ActiveXSessionResult Configure(IReadOnlyList<ActiveXPropertyAssignment> assignments)
        {
            Configured = assignments;
            return ActiveXSessionResult.Success;
        }

        public ActiveXSessionResult SetAutoLogonPassword(ITransientSecret secret)
        {
            Secret = secret;
            return ActiveXSessionResult.Success;
        }

        public ActiveXSessionResult Connect() => ActiveXSessionResult.Success;
        public void Disconnect() => Disconnects++;
        public void Resize(int pixelWidth, int pixelHeight) => Resized = (pixelWidth, pixelHeight);

        public DisplaySyncOutcome SyncDisplaySettings(int pixelWidth, int pixelHeight, bool reportFailure)
        {
            Synced.TrySetResult((pixelWidth, pixelHeight));
            return DisplaySyncOutcome.Synced;
        }

        public ActiveXSessionResult SetDynamicResolution(bool enabled) => ActiveXSessionResult.Success;
        public void Focus() { }
        /// <summary>As the control does for a container that handles full screen, it asks for the state it is given.</summary>
        public ActiveXSessionResult SetFullScreen(bool enabled)
        {
            // The requested state is recorded first, then the matching request event is raised
            // synchronously to subscribers.
            FullScreenSets.Add(enabled);
            Raise(enabled ? WindowsRdpEventKind.FullScreenRequested : WindowsRdpEventKind.LeaveFullScreenRequested);
            return ActiveXSessionResult.Success;
        }
        public ActiveXSessionResult SendOnVirtualChannel(string channelName, string data) => ActiveXSessionResult.Success;
        public ActiveXSessionResult StartRemoteProgram(RemoteProgramLaunchRequest request) => ActiveXSessionResult.Success;

        public ActiveXCloseRequestStatus RequestGracefulClose()
        {
            // CloseConfirmed is raised synchronously before the status is returned, so a caller
            // waiting for events already has it.
            if (CloseStatus == ActiveXCloseRequestStatus.WaitForEvents) Raise(WindowsRdpEventKind.CloseConfirmed);
            return CloseStatus;
        }

        public void Dispose() => Disposed = true;
    }
}
