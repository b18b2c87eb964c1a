using XLab.Report.Client;

namespace XRemote.App.Reporting;

public sealed partial class XRemoteReportingRuntime
{
    /// <summary>
    /// Unhooks the exception handlers, ends and closes the session log and removes the running
    /// marker, so the next start is not taken for a crash.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        lock (logGate)
        {
            logWriter?.Write(BinaryLogLevel.Information, SessionEndedEventId, "Application.Lifetime", "Session ended");
            logWriter?.Dispose();
            logWriter = null;
        }
        reportApi?.Dispose();
        try
        {
            File.Delete(runningMarkerPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A marker left behind only makes the next start offer the crash notice.
        }
    }
}
