/*
 * Holds connection-error and diagnostic records plus two implementations. One is a presenter that
 * discards every report. The other is a diagnostic provider that builds a bundle only from two
 * session flags and a capability count.
 */
namespace XRemote.App.Platform;

public sealed record ConnectionErrorReport(string Message, string? Details = null);

public sealed class SilentConnectionErrorPresenter : IConnectionErrorPresenter
{
    public static readonly SilentConnectionErrorPresenter Instance = new();
    /// <summary>
    /// Completes at once without showing anything, so it can be awaited where no error UI exists.
    /// </summary>
    public Task ShowAsync(ConnectionErrorReport report, CancellationToken cancellationToken) => Task.CompletedTask;
}

public sealed record DiagnosticBundleContext(bool SessionActive, bool Reconnecting, int CapabilityCount);

public sealed class RedactedDiagnosticBundleProvider : IDiagnosticBundleProvider
{
    /// <summary>
    /// Runs on the thread pool. The token is checked before building, and passing it to Task.Run
    /// yields a cancelled task if cancellation comes before the work starts.
    /// </summary>
    public Task<byte[]> BuildAsync(DiagnosticBundleContext context, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var builder = new XRemote.Core.Diagnostics.DiagnosticBundleBuilder();
            // Only flags and a count go in, all marked Public, so no host, user or message
            // text reaches the bundle.
            builder.Add(new XRemote.Core.Diagnostics.DiagnosticRecord(
                DateTimeOffset.UtcNow,
                "audit",
                "entry",
                [
                    new XRemote.Core.Diagnostics.DiagnosticField("state", context.SessionActive ? "active" : "inactive", XRemote.Core.Diagnostics.DiagnosticSensitivity.Public),
                    new XRemote.Core.Diagnostics.DiagnosticField("attempt", context.Reconnecting ? 1 : 0, XRemote.Core.Diagnostics.DiagnosticSensitivity.Public),
                    new XRemote.Core.Diagnostics.DiagnosticField("count", context.CapabilityCount, XRemote.Core.Diagnostics.DiagnosticSensitivity.Public)
                ]));
            return builder.Build();
        }, cancellationToken);
}
