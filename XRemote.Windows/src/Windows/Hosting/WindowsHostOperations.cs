/*
 * Contracts for hosting one RDP control. A factory builds an adapter under a parent window handle,
 * and the adapter configures, connects, resizes and closes the control while raising events. A
 * dispatcher runs each call on the STA thread and hands back its result.
 */
using XRemote.Windows.Events;

namespace XRemote.Windows.Hosting;

/// <summary>
/// Answer of RequestGracefulClose.
/// </summary>
public enum ActiveXCloseRequestStatus
{
    CanProceed,
    WaitForEvents,
    Unsupported,
    Failed,
    AlreadyClosed
}

public interface IActiveXCredentialHandoff
{
    ValueTask<bool> MakeAvailableAsync(IWindowsCredentialReference reference, CancellationToken cancellationToken);
}

/// <summary>
/// One hosted RDP control. Every member is called on the STA that created it, through
/// ActiveXSessionBoundary.
/// </summary>
public interface IActiveXHostAdapter : IDisposable
{
    event EventHandler<WindowsRdpEvent>? RdpEvent;
    event EventHandler<WindowsVirtualChannelMessage>? VirtualChannelDataReceived;
    event EventHandler<AppliedSettingsSnapshot>? AppliedSettingsObserved;
    nint NativeHandle { get; }
    ActiveXSessionResult Configure(IReadOnlyList<ActiveXPropertyAssignment> assignments);
    /// <summary>
    /// The password arrives as an ITransientSecret, so it can be read as UTF-16 bytes through
    /// UseBytes without making a .NET string.
    /// </summary>
    ActiveXSessionResult SetAutoLogonPassword(ITransientSecret secret);
    ActiveXSessionResult Connect();
    void Disconnect();
    void Resize(int pixelWidth, int pixelHeight);
    DisplaySyncOutcome SyncDisplaySettings(int pixelWidth, int pixelHeight, bool reportFailure);
    ActiveXSessionResult SetDynamicResolution(bool enabled);
    void Focus();
    ActiveXSessionResult SetFullScreen(bool enabled);
    ActiveXSessionResult SendOnVirtualChannel(string channelName, string data);
    ActiveXSessionResult StartRemoteProgram(RemoteProgramLaunchRequest request);
    ActiveXCloseRequestStatus RequestGracefulClose();
}

public interface IActiveXHostAdapterFactory
{
    ActiveXHostCreation Create(nint parentWindow);
}

/// <summary>
/// IAsyncDisposable, so disposal is awaited through DisposeAsync.
/// </summary>
public interface IActiveXStaDispatcher : IAsyncDisposable
{
    ValueTask<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken);
}
