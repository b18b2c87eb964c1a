/*
 * Shared helpers and doubles for the app-level tests, made visible in every test file by the
 * global static using. Profile builds a connection profile and Until polls for a condition.
 * ShellFixture gives each test a JSON profile store in its own temporary folder, then tears down
 * the view model, the store and the folder in that order. The doubles stand in for the UI
 * dispatcher, the confirmation prompt, the session surface, the error presenter and the clipboard,
 * and record what they receive so tests can assert on it.
 */
global using static XRemote.Tests.TestHelpers;
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.App.Reporting;
using XRemote.App.ViewModels;
using XRemote.Core;

namespace XRemote.Tests;

internal static class TestHelpers
{
    public static ConnectionProfile Profile(string name, string host = "host.example", string? credential = null) => new()
    {
        ProfileId = Guid.NewGuid(), DisplayName = name, UpdatedAtUtc = DateTimeOffset.UtcNow,
        Endpoint = RdpEndpointParser.Parse("rdp://" + host).Value!, CredentialReference = credential,
    };

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 1000 times with 10 ms delays, at least ten seconds in all, then asserts once
        // more so a condition that is still false fails the test instead of returning quietly.
        for (var i = 0; i < 1000 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }
}

/// <summary>A JSON profile store on a temporary folder, and the ShellViewModel a test starts over it.</summary>
public abstract class ShellFixture : IAsyncLifetime
{
    /// <summary>
    /// Field initialisers run before the constructor body, so the folder exists when the store is
    /// created over profiles.json inside it.
    /// </summary>
    protected readonly string directory = Directory.CreateTempSubdirectory("xremote-").FullName;
    protected readonly JsonProfileStore store;
    protected ShellViewModel vm = null!;

    protected ShellFixture() => store = new JsonProfileStore(Path.Combine(directory, "profiles.json"));

    public virtual Task InitializeAsync() => Task.CompletedTask;

    public virtual async Task DisposeAsync()
    {
        // A derived test may never assign vm, so it is checked first. The view model goes first,
        // then the store is disposed before the folder holding its file is deleted recursively.
        if (vm is not null) await vm.DisposeAsync();
        store.Dispose();
        Directory.Delete(directory, true);
    }
}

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
    public ValueTask<PlatformSessionResult> SetFullScreenAsync(bool enabled, CancellationToken cancellationToken) => ValueTask.FromResult(PlatformSessionResult.Success());

    public ValueTask<PlatformSessionResult> ConnectAsync(ConnectionProfile profile, CancellationToken cancellationToken)
    {
        // ConnectAsync may be called from threads other than the test's, so the list is guarded by
        // its own lock; Errors.Shown does the same.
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

internal sealed class Errors : IConnectionErrorPresenter
{
    public List<ConnectionErrorReport> Shown { get; } = [];
    public Task ShowAsync(ConnectionErrorReport report, CancellationToken cancellationToken)
    {
        lock (Shown) Shown.Add(report);
        return Task.CompletedTask;
    }
}

internal sealed class Clipboard : ITextClipboard
{
    public string? Text { get; private set; }

    public Task SetTextAsync(string text)
    {
        Text = text;
        return Task.CompletedTask;
    }
}
