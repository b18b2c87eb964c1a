using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.App.ViewModels;

namespace XRemote.Tests;

/// <summary>Runs UI work inline, as the tests have no UI thread.</summary>
internal sealed class InlineUi : IUiDispatcher
{
    public Task InvokeAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}

internal sealed class Confirm : IUserConfirmation
{
    public bool Answer;
    public Task<bool> ConfirmAsync(string title, string message, string confirmButtonText, CancellationToken cancellationToken) => Task.FromResult(Answer);
}

/// <summary>A session surface double: records each connect, answers ConnectResult and raises the events a test gives it.</summary>
internal sealed class Surface : IPlatformSessionSurface
{
    public PlatformSessionResult ConnectResult = PlatformSessionResult.Success();
    public List<ConnectionProfile> Connected { get; } = [];
    public event EventHandler<PlatformSessionEvent>? SessionEvent;
    public bool IsSupported => true;
    public string UnsupportedMessage => string.Empty;
    public nint CreateNativeControl(nint parentHandle) => 0;
    public void DestroyNativeControl(nint controlHandle) { }
    public void Resize(int pixelWidth, int pixelHeight) { }
    public void Focus() { }
    public ValueTask DisconnectAsync(CancellationToken cancellationToken) => ValueTask.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public ValueTask<PlatformSessionResult> ConnectAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        lock (Connected) Connected.Add(profile);
        return ValueTask.FromResult(ConnectResult);
    }

    public PlatformCapabilityReport GetCapabilityReport() => new("Test", "1.0", "Fake",
    [
        new("Drives", PlatformCapabilityDisposition.Supported, "드라이브 리디렉션"),
        new("USB", PlatformCapabilityDisposition.Unsupported, "이 엔진은 지원하지 않습니다."),
    ]);

    public void Raise(PlatformSessionEventKind kind, FailureKind? failure = null, string message = "") =>
        SessionEvent?.Invoke(this, new PlatformSessionEvent(Guid.Empty, kind, message, failure));
}
