using XRemote.Windows.Taskbar;

namespace XRemote.Windows.Hosting;

/// <summary>
/// WaitForEvents means close must wait for the control's confirm-close event.
/// </summary>
public enum ActiveXCloseRequestStatus
{
    CanProceed,
    WaitForEvents,
    Unsupported,
    Failed
}

public interface IActiveXCredentialHandoff
{
    ValueTask<bool> MakeAvailableAsync(IWindowsCredentialReference reference, CancellationToken cancellationToken);
}

public interface IActiveXHostAdapterFactory
{
    ActiveXHostCreation Create(nint parentWindow);
}

/// <summary>
/// Work on the control has to run on its single-threaded apartment thread, so calls are marshalled
/// here.
/// </summary>
public interface IActiveXStaDispatcher : IAsyncDisposable
{
    ValueTask<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken);
}
