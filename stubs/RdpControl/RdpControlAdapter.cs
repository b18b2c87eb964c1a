// Stand-in for the Windows RDP ActiveX control (MsRdpClient) hosted in its ATL window
// (AtlRdpActiveXHostAdapter and AtlRdpActiveXHostAdapterFactory). It keeps the property
// assignments, connects over TCP to the assigned server and port, and raises the control's events
// through the same event sink from what really happens: a refused or unreachable address is a
// disconnect with the network reason code, an accepted connection is connecting, connected and
// login complete, the peer closing is a remote disconnect and Disconnect a local one. It draws
// nothing and has no window of its own.
using System.Net.Sockets;
using XRemote.Windows;
using XRemote.Windows.Events;
using XRemote.Windows.Hosting;

namespace RdpControl;

public sealed class RdpControlAdapterFactory : IActiveXHostAdapterFactory
{
    /// <summary>Like COM activation, the control can only be made on its own apartment thread.</summary>
    public ActiveXHostCreation Create(nint parentWindow)
    {
        if (parentWindow == 0) return new(new ActiveXSessionResult(false, ActiveXSessionFailure.InvalidParentWindow));
        return RdpControlDispatcher.Current is { } sta
            ? new(ActiveXSessionResult.Success, new RdpControlAdapter(sta))
            : new(new ActiveXSessionResult(false, ActiveXSessionFailure.ComActivationFailed));
    }
}

internal sealed class RdpControlAdapter : IActiveXHostAdapter
{
    // Disconnect reasons of the control: local, remote by server, socket closed, DNS lookup failed
    // and socket connect failed.
    private const int LocalDisconnect = 1, RemoteDisconnect = 3, SocketClosed = 2308, DnsLookupFailed = 260, ConnectFailed = 516;
    private readonly RdpControlDispatcher sta;
    private readonly ActiveXEventSink sink;
    private readonly Dictionary<string, object> properties = new(StringComparer.Ordinal);
    private IReadOnlyList<ActiveXPropertyAssignment> configured = [];
    private readonly CancellationTokenSource connection = new();
    private TcpClient? client;
    private bool connected, ended, disposed;

    public RdpControlAdapter(RdpControlDispatcher sta)
    {
        this.sta = sta;
        sink = new ActiveXEventSink(value => RdpEvent?.Invoke(this, value), () => 0, null,
            () => properties.GetValueOrDefault("IMsRdpClient.Server") as string, _ => { });
    }

    public event EventHandler<WindowsRdpEvent>? RdpEvent;
    public event EventHandler<WindowsVirtualChannelMessage>? VirtualChannelDataReceived { add { } remove { } }
    public event EventHandler<AppliedSettingsSnapshot>? AppliedSettingsObserved;
    public nint NativeHandle => 0;

    public ActiveXSessionResult Configure(IReadOnlyList<ActiveXPropertyAssignment> assignments)
    {
        foreach (var item in assignments) properties[item.Interface + "." + item.Property] = item.Value;
        configured = assignments;
        AppliedSettingsObserved?.Invoke(this, Snapshot(AppliedSettingsStage.PreConnect));
        return ActiveXSessionResult.Success;
    }

    /// <summary>The stand-in has no logon to give the password to; it only takes it and lets it go.</summary>
    public ActiveXSessionResult SetAutoLogonPassword(ITransientSecret secret) => ActiveXSessionResult.Success;

    public ActiveXSessionResult Connect()
    {
        if (properties.GetValueOrDefault("IMsRdpClient.Server") is not string server ||
            properties.GetValueOrDefault("IMsRdpClientAdvancedSettings.RDPPort") is not int port)
            return new ActiveXSessionResult(false, ActiveXSessionFailure.ConnectFailed);
        sink.OnConnecting();
        _ = RunAsync(server, port, connection.Token);
        return ActiveXSessionResult.Success;
    }

    private async Task RunAsync(string server, int port, CancellationToken cancellationToken)
    {
        client = new TcpClient();
        try
        {
            await client.ConnectAsync(server, port, cancellationToken);
        }
        catch (SocketException exception)
        {
            sta.Post(() => End(exception.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData ? DnsLookupFailed : ConnectFailed));
            return;
        }
        catch (OperationCanceledException) { return; }
        sta.Post(() =>
        {
            if (ended) return;
            connected = true;
            sink.OnConnected();
            AppliedSettingsObserved?.Invoke(this, Snapshot(AppliedSettingsStage.PostLogin));
            sink.OnLoginComplete();
        });
        var reason = RemoteDisconnect;
        try
        {
            var buffer = new byte[4096];
            while (await client.GetStream().ReadAsync(buffer, cancellationToken) > 0) { }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception exception) when (exception is IOException or SocketException or ObjectDisposedException) { reason = SocketClosed; }
        sta.Post(() => End(reason));
    }

    /// <summary>Reports the end once; the control raises its disconnect after the call returns.</summary>
    private void End(int reason)
    {
        if (ended || disposed) return;
        ended = true;
        connected = false;
        sink.OnDisconnected(reason);
    }

    /// <summary>Every assigned property reads back as the stand-in keeps it.</summary>
    private AppliedSettingsSnapshot Snapshot(AppliedSettingsStage stage) => new(stage, configured
        .Select(item => new AppliedSettingObservation(item.Interface + "." + item.Property,
            Equals(properties.GetValueOrDefault(item.Interface + "." + item.Property), item.Value) ? AppliedSettingState.Match : AppliedSettingState.Different))
        .ToArray());

    public void Disconnect()
    {
        if (client is null || ended) return;
        connection.Cancel();
        client.Dispose();
        sta.Post(() => End(LocalDisconnect));
    }

    public void Resize(int pixelWidth, int pixelHeight) { }

    /// <summary>Without a renderer there is no remote display to bring to a size.</summary>
    public DisplaySyncOutcome SyncDisplaySettings(int pixelWidth, int pixelHeight, bool reportFailure) => DisplaySyncOutcome.NotApplicable;

    public ActiveXSessionResult SetDynamicResolution(bool enabled)
    {
        properties["IMsRdpClient9Method.DynamicResolution"] = enabled;
        return ActiveXSessionResult.Success;
    }

    public void Focus() { }

    /// <summary>The container handles full screen, so the control asks it to go there or come back.</summary>
    public ActiveXSessionResult SetFullScreen(bool enabled)
    {
        properties["IMsRdpClient.FullScreen"] = enabled;
        sta.Post(enabled ? sink.OnRequestGoFullScreen : sink.OnRequestLeaveFullScreen);
        return ActiveXSessionResult.Success;
    }

    /// <summary>The stand-in carries no virtual channels and no remote programs.</summary>
    public ActiveXSessionResult SendOnVirtualChannel(string channelName, string data) =>
        new(false, ActiveXSessionFailure.PropertyInterfaceUnavailable);

    public ActiveXSessionResult StartRemoteProgram(RemoteProgramLaunchRequest request) =>
        new(false, ActiveXSessionFailure.PropertyInterfaceUnavailable);

    public ActiveXCloseRequestStatus RequestGracefulClose() =>
        connected ? ActiveXCloseRequestStatus.CanProceed : ActiveXCloseRequestStatus.AlreadyClosed;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        connection.Cancel();
        client?.Dispose();
        connection.Dispose();
    }
}
