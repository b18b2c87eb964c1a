/*
 * Drives ShellViewModel through a WindowsRdpSessionSurface built over the RdpControl dispatcher,
 * adapter factory and registration. A TcpListener on a loopback port plays the remote computer.
 * Before each test, InitializeAsync starts the listener and saves one profile "Lab" pointing at
 * its port. It then wires the surface, a confirmation double and an error collector into the view
 * model. Tests connect through the profile, accept the TCP connection, and check state text, error
 * dialogs, saved connection history, and whether the socket was closed. The sta field can be
 * swapped mid-test to change how later connections use the apartment dispatcher.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Input;
using RdpControl;
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.App.ViewModels;
using XRemote.Core;
using XRemote.Windows;
using XRemote.Windows.Events;
using XRemote.Windows.Hosting;

namespace XRemote.Tests;

/// <summary>
/// Sessions through ShellViewModel and the Windows session surface over the RDP control stand-in,
/// as the program joins them; a TcpListener on 127.0.0.1 stands in for the remote computer.
/// </summary>
public sealed class SessionTests : ShellFixture
{
    /// <summary>
    /// Port 0 lets the OS choose; the chosen port is read back after Start.
    /// </summary>
    private readonly TcpListener remote = new(IPAddress.Loopback, 0);
    private readonly Confirm confirm = new();
    private readonly Errors errors = new();
    /// <summary>
    /// Mutable so a test can swap in BusySta before connecting and switch back afterwards.
    /// </summary>
    private Func<IActiveXStaDispatcher> sta = () => new RdpControlDispatcher();

    private int port;

    public override async Task InitializeAsync()
    {
        remote.Start();
        port = ((IPEndPoint)remote.LocalEndpoint).Port;
        await store.SaveAsync(Profile("Lab", $"127.0.0.1:{port}"));
        // The lambda reads the sta field on each call rather than capturing its current value, so
        // reassigning sta later in a test affects the next connection.
        var surface = new WindowsRdpSessionSurface(() => sta(), new RdpControlAdapterFactory(), new RdpControlRegistration());
        // The session host hands the surface its window; here any non-zero handle stands in.
        surface.CreateNativeControl(1);
        vm = new ShellViewModel(store, sessionSurface: surface, confirmation: confirm,
            draftStore: new JsonConnectionDraftStore(Path.Combine(directory, "draft.json")), connectionErrorPresenter: errors, uiDispatcher: new InlineUi())
        { DisposesStores = false };
        await vm.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        // The base disposal runs first, then the listener is stopped.
        await base.DisposeAsync();
        remote.Stop();
    }

    private async Task<TcpClient> ConnectedAsync()
    {
        // Connects with the single saved profile; the accept on the next line proves a TCP
        // connection actually reached the listener.
        vm.ConnectProfileCommand.Execute(vm.Profiles[0]);
        var accepted = await remote.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // Waits for the session to be active, the state text to read as connected, and the busy
        // flag to clear, so follow-up commands are not rejected as busy.
        await Until(() => vm.IsSessionActive && vm.ConnectionState == "연결됨" && !vm.IsBusy);
        return accepted;
    }

    /// <summary>
    /// Reads the outcome of the one saved profile's most recent connection, or null if none is
    /// recorded; the history is written asynchronously, so callers poll it.
    /// </summary>
    private async Task<ConnectionAttemptOutcome?> History() => (await store.ListAsync()).Value!.Single().RecentConnection?.Outcome;

    private async Task Run(ICommand command)
    {
        command.Execute(null);
        await Until(() => !vm.IsBusy);
    }

    /// <summary>
    /// A result of 0 means the view model's side closed the connection; the five-second limit keeps
    /// a session that stayed open from hanging the test.
    /// </summary>
    private static async Task<int> ReadAsync(TcpClient client) => await client.GetStream().ReadAsync(new byte[16]).AsTask().WaitAsync(TimeSpan.FromSeconds(5));

    [Fact]
    public async Task ConnectToListeningComputerGoesFromPendingToActive()
    {
        var wasPending = false;
        // Latches true if IsConnectionPending is ever seen during any property change, since the
        // pending state is passed through quickly.
        vm.PropertyChanged += (_, _) => wasPending |= vm.IsConnectionPending;
        using var accepted = await ConnectedAsync();

        Assert.True(wasPending);
        Assert.False(vm.IsConnectionPending);
        Assert.Equal("Lab", vm.SessionTabTitle);
        Assert.Equal($"Lab (127.0.0.1:{port}) - 원격 데스크톱 연결", vm.WindowTitle);
        await Until(() => History().Result == ConnectionAttemptOutcome.Succeeded);
        Assert.Equal("연결됨", vm.ConnectionState);
    }

    [Fact]
    public async Task ClosedPortFailsWithNetworkMessageDialogAndHistory()
    {
        // With the listener stopped, the connection is refused.
        remote.Stop();
        vm.ConnectProfileCommand.Execute(vm.Profiles[0]);

        await Until(() => errors.Shown.Count == 1);
        Assert.Equal("네트워크 연결이 끊어졌습니다. 네트워크 상태를 확인한 뒤 다시 연결하세요.", vm.ConnectionState);
        Assert.Contains("분류: NetworkUnavailable", errors.Shown[0].Details);
        // The details carry both the error category and the engine's numeric code.
        Assert.Contains("오류 코드: 516", errors.Shown[0].Details);
        Assert.False(vm.IsSessionActive || vm.IsConnectionPending);
        await Until(() => History().Result == ConnectionAttemptOutcome.Failed);
    }

    [Fact]
    public async Task CancelDisconnectAndRemoteCloseShowNoError()
    {
        // With BusySta the first cancellable dispatcher call waits, so the connection stays
        // pending long enough to be cancelled.
        sta = () => new BusySta();
        vm.ConnectProfileCommand.Execute(vm.Profiles[0]);
        await Until(() => vm.IsConnectionPending);
        vm.CancelOperationCommand.Execute(null);
        await Until(() => vm.ConnectionState == "연결 요청 취소됨" && !vm.IsConnectionPending && !vm.IsBusy);
        // A cancelled attempt is recorded as Cancelled, not Failed.
        await Until(() => History().Result == ConnectionAttemptOutcome.Cancelled);

        sta = () => new RdpControlDispatcher();
        using (var accepted = await ConnectedAsync())
        {
            await Run(vm.DisconnectCommand);
            Assert.Equal("연결 해제됨", vm.ConnectionState);
            Assert.False(vm.IsSessionActive);
            // Disconnect closed the socket from the view model's side.
            Assert.Equal(0, await ReadAsync(accepted));
        }

        using (var accepted = await ConnectedAsync())
            accepted.Client.Shutdown(SocketShutdown.Both);
        await Until(() => !vm.IsSessionActive);
        Assert.Equal("원격 세션이 종료되었습니다.", vm.ConnectionState);
        // The last attempt did connect, so history stays Succeeded even though the remote ended
        // it.
        Assert.Equal(ConnectionAttemptOutcome.Succeeded, await History());
        // None of cancel, disconnect or remote close put up an error dialog.
        Assert.Empty(errors.Shown);
    }

    [Fact]
    public async Task FullScreenTogglesAndClosingAsksThenEndsTheSession()
    {
        using var accepted = await ConnectedAsync();
        vm.ToggleFullScreenCommand.Execute(null);
        await Until(() => vm.IsFullScreen && vm.ConnectionState == "전체 화면으로 전환했습니다.");
        vm.ToggleFullScreenCommand.Execute(null);
        await Until(() => !vm.IsFullScreen && vm.ConnectionState == "창 모드로 돌아왔습니다.");

        // The confirmation double declines at first, so closing the tab is refused and the session
        // remains.
        Assert.False(await vm.RequestWindowCloseAsync(closingTab: true));
        Assert.True(vm.IsSessionActive);
        confirm.Answer = true;
        Assert.True(await vm.RequestWindowCloseAsync(closingTab: true));
        // An accepted close ends the session, and the socket sees the close.
        Assert.Equal(0, await ReadAsync(accepted));
        await Until(() => !vm.IsSessionActive && vm.ConnectionState == "연결 해제됨");
        Assert.Empty(errors.Shown);
    }

    [Fact]
    public async Task TheControlsFullScreenRequestsReachTheShellButItsAnswersToTheShellDoNot()
    {
        // A fake adapter lets the test raise the control's events directly and see what
        // full-screen values the surface sets on it.
        var adapter = new WindowsEngineTests.FakeAdapter();
        var surface = new WindowsRdpSessionSurface(() => new RdpControlDispatcher(), new WindowsEngineTests.AdapterFactory(adapter), new RdpControlRegistration());
        surface.CreateNativeControl(1);
        // The view model built in InitializeAsync is disposed before being replaced.
        await vm.DisposeAsync();
        vm = new ShellViewModel(store, sessionSurface: surface, uiDispatcher: new InlineUi()) { DisposesStores = false };
        await vm.InitializeAsync();
        vm.ConnectProfileCommand.Execute(vm.Profiles[0]);
        await Until(() => vm.IsConnectionPending && !vm.IsBusy);
        // Raising LoginCompleted stands for the control finishing sign-in, since nothing real
        // connects here.
        adapter.Raise(WindowsRdpEventKind.LoginCompleted);

        vm.ToggleFullScreenCommand.Execute(null);
        await Until(() => vm.IsFullScreen);
        // The restore button of the control's connection bar, then the control asking again.
        adapter.Raise(WindowsRdpEventKind.LeaveFullScreenRequested);
        await Until(() => !vm.IsFullScreen);
        adapter.Raise(WindowsRdpEventKind.FullScreenRequested);
        await Until(() => vm.IsFullScreen);
        // Exactly one set per change, in order (the toggle, the leave request, the enter request),
        // so the shell's own updates do not echo back into extra sets.
        Assert.Equal([true, false, true], adapter.FullScreenSets);
    }

    [Fact]
    public async Task OptionTheEngineCannotHonourIsRefusedBeforeConnecting()
    {
        vm.EndpointInput = $"127.0.0.1:{port}";
        // The Windows engine cannot apply this option, so the connect is checked and refused
        // first.
        vm.Editor.DisableConnectionSharing = true;
        await Run(vm.ConnectCommand);

        Assert.StartsWith("이 연결 설정은 Windows 원격 데스크톱 엔진에서 적용할 수 없어", vm.ConnectionState);
        Assert.Contains("Session.DisableConnectionSharing: RDP ActiveX MsRdpClient11에서 지원되지 않습니다.", vm.ConnectionState);
        Assert.Single(errors.Shown);
        // No connection is waiting on the listener, proving the refusal came before any network
        // attempt.
        Assert.False(remote.Pending());
        Assert.False(vm.IsSessionActive || vm.IsConnectionPending);
    }

    [Fact]
    public void CapabilityListComesFromTheWindowsMap()
    {
        Assert.EndsWith("RDP ActiveX MsRdpClient11", vm.CapabilityEnvironment);
        // One capability item for each RdpFeature value.
        Assert.Equal(Enum.GetValues<RdpFeature>().Length, vm.CapabilityItems.Count);
        Assert.Equal(PlatformCapabilityDisposition.Supported, vm.CapabilityItems.Single(item => item.Feature == "FullScreen").Disposition);
        Assert.Equal(PlatformCapabilityDisposition.Unsupported, vm.CapabilityItems.Single(item => item.Feature == "SpanMonitors").Disposition);
        // Search narrows the list to a single item, which needs a runtime probe.
        vm.CapabilitySearch = "camera";
        Assert.Equal(PlatformCapabilityDisposition.RequiresRuntimeProbe, Assert.Single(vm.CapabilityItems).Disposition);
    }

    /// <summary>An apartment still busy with earlier work: the first cancellable call waits until it is cancelled.</summary>
    private sealed class BusySta : IActiveXStaDispatcher
    {
        private readonly RdpControlDispatcher inner = new();
        /// <summary>
        /// 1 until the first cancellable call claims it.
        /// </summary>
        private int busy = 1;

        public async ValueTask<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken)
        {
            // Interlocked.Exchange lets only the first cancellable call wait. That wait ends only
            // by cancellation, which throws out of this call. Calls with non-cancellable tokens
            // and every later call go straight through.
            if (cancellationToken.CanBeCanceled && Interlocked.Exchange(ref busy, 0) == 1) await Task.Delay(Timeout.Infinite, cancellationToken);
            return await inner.InvokeAsync(action, cancellationToken);
        }

        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }
}
