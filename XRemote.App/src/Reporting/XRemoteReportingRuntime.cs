/*
 * Runs the app's local diagnostic logging and feedback upload. Creating it prunes old session
 * logs, notes whether a running marker was left behind, opens a compressed binary log for this
 * session and hooks the process-wide exception events. Every entry goes through Write under
 * logGate and is flushed at once, so the file on disk stays current. When feedback is sent with a
 * log, the live session file is closed and uploaded while logging continues in a new file. If the
 * previous run crashed, the newest earlier log is sent instead. Uploads are possible only when a
 * product key was supplied.
 */
using System.IO.Compression;
using XLab.Report.Client;

namespace XRemote.App.Reporting;

/// <summary>
/// Owns the XRemote client-only report boundary.
/// </summary>
public sealed partial class XRemoteReportingRuntime : IXRemoteFeedbackSender, IXRemoteConnectionDiagnostics, IDisposable
{
    /// <summary>
    /// ApplyRetention uses these limits: it deletes files older than 14 days first, then deletes
    /// the oldest files until both the file count and the total size fit.
    /// </summary>
    internal static readonly TimeSpan MaximumRetainedAge = TimeSpan.FromDays(14);
    internal const int SessionStartedEventId = 1000;
    internal const int SessionEndedEventId = 1001;
    internal const int FeedbackStartedEventId = 5001;
    internal const int FeedbackSucceededEventId = 5002;
    internal const int FeedbackFailedEventId = 5003;
    /// <summary>
    /// Each RDP stage event uses this as a base and adds the stage's numeric value.
    /// </summary>
    internal const int RdpDiagnosticEventId = 2000;
    internal const int MaximumRetainedFiles = 5;
    internal const long MaximumRetainedBytes = 20L * 1024 * 1024;
    /// <summary>
    /// Record keeps only these keys from caller-supplied RDP properties and drops every other key.
    /// </summary>
    private static readonly HashSet<string> AllowedRdpPropertyNames = new(StringComparer.Ordinal)
    {
        "generation", "width", "height", "unsupportedCount", "kind", "leaseCount", "failure",
        "event", "stageName", "matchCount", "differentCount", "unknownCount", "code", "detail",
        "userForm", "userSource", "secret", "termsrv", "nla", "auth", "prompt", "domain", "termsrvWritten",
    };

    private BinaryLogWriter? logWriter;
    private readonly XRemoteReportApi? reportApi;
    private string currentLogPath;
    /// <summary>
    /// The file offered as the attachment. This is the live session file, or, after a crash, the
    /// preserved earlier log for the whole run.
    /// </summary>
    private string diagnosticLogPath;
    private readonly string logDirectory;
    private readonly string criticalLogPath;
    private readonly string runningMarkerPath;
    /// <summary>
    /// Nonzero means disposed. Write then drops entries, and SendFeedbackAsync throws.
    /// </summary>
    private int disposed;
    private readonly object logGate = new();

    private XRemoteReportingRuntime(string dataDirectory, string? productKey, HttpClient? httpClient)
    {
        var reportStateDirectory = Path.Combine(dataDirectory, "report");
        logDirectory = Path.Combine(dataDirectory, "logs");
        criticalLogPath = Path.Combine(dataDirectory, "critical.xlogb");
        runningMarkerPath = Path.Combine(dataDirectory, "running.marker");
        // True when the marker already exists before this start rewrites it with the current UTC
        // time.
        PreviousRunCrashed = File.Exists(runningMarkerPath);
        Directory.CreateDirectory(dataDirectory);
        File.WriteAllText(runningMarkerPath, DateTimeOffset.UtcNow.ToString("O"));
        Directory.CreateDirectory(logDirectory);
        // Pruning runs before this session's file is created, so it only affects earlier logs.
        ApplyRetention(logDirectory, DateTimeOffset.UtcNow);
        // After a crash, the most recently written log that survived pruning is kept as the
        // attachment.
        string? crashPreservedPath = PreviousRunCrashed
            ? Directory.EnumerateFiles(logDirectory, "*.xlogb", SearchOption.TopDirectoryOnly)
                .Select(file => new FileInfo(file))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Select(file => file.FullName)
                .FirstOrDefault()
            : null;

        // A UTC timestamp to the second plus the process id keeps names apart between processes.
        currentLogPath = Path.Combine(logDirectory,
            $"session-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.xlogb");
        diagnosticLogPath = crashPreservedPath ?? currentLogPath;

        logWriter = new BinaryLogWriter(currentLogPath, CompressionLevel.Optimal);
        Write(BinaryLogLevel.Information, SessionStartedEventId, "Application.Lifetime", "Session started",
            new Dictionary<string, string> { ["platform"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsAndroid() ? "android" : "other" });

        // Without a key, reportApi stays null, IsConfigured is false, and SendFeedbackAsync throws
        // with AvailabilityMessage.
        if (!string.IsNullOrWhiteSpace(productKey))
        {
            reportApi = new XRemoteReportApi(productKey, reportStateDirectory, criticalLogPath, httpClient);
        }

        // These handlers send unhandled and unobserved failures to WriteCritical.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    public bool IsConfigured => reportApi is not null;
    public bool PreviousRunCrashed { get; }
    public string AvailabilityMessage => IsConfigured
        ? "의견을 보낼 수 있습니다."
        : "배포 설정에 XLAB_REPORT_PRODUCT_KEY가 없어 의견 보내기를 사용할 수 없습니다.";

    public static XRemoteReportingRuntime Create(string dataDirectory, string? productKey, HttpClient? httpClient = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        return new XRemoteReportingRuntime(dataDirectory, productKey, httpClient);
    }

    public void Record(RdpDiagnosticStage stage, RdpDiagnosticResult result,
        IReadOnlyDictionary<string, string?>? properties = null)
    {
        // The stage and result keys are set first and are not in the allow-list, so caller
        // properties cannot overwrite them.
        var safe = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["stage"] = stage.ToString(),
            ["result"] = result.ToString(),
        };
        if (properties is not null)
        {
            foreach (var property in properties)
            {
                if (AllowedRdpPropertyNames.Contains(property.Key))
                    safe[property.Key] = property.Value is { Length: > 64 } value ? value[..64] : property.Value;
            }
        }

        // Rejected, TimedOut and Failed are logged as Warning; every other result is logged as
        // Information.
        var level = result is RdpDiagnosticResult.Rejected or RdpDiagnosticResult.TimedOut or RdpDiagnosticResult.Failed
            ? BinaryLogLevel.Warning
            : BinaryLogLevel.Information;
        // The event id is 2000 plus the stage's numeric value, so a stage with value 3 logs as
        // 2003.
        Write(level, RdpDiagnosticEventId + (int)stage, "Rdp.Connection", "RDP connection stage", safe);
    }

    public Task<FeedbackAttachmentInfo?> GetCurrentLogInfoAsync(CancellationToken cancellationToken)
    {
        // Runs on the thread pool. Flushing under the lock first makes the reported size include
        // every entry written so far.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            lock (logGate) logWriter?.Flush();
            var file = new FileInfo(diagnosticLogPath);
            // Returns null when the file does not exist, so no attachment is shown.
            return file.Exists ? new FeedbackAttachmentInfo(file.Name, file.Length) : null;
        }, cancellationToken);
    }

    public async Task<ReportResult> SendFeedbackAsync(string message, bool includeDiagnosticLog,
        IReadOnlyList<string>? imageFilePaths, CancellationToken cancellationToken)
    {
        // The checks run in order: disposed, no product key, neither text nor images, then text
        // over 10,000 characters.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (reportApi is null)
            throw new InvalidOperationException(AvailabilityMessage);
        if (string.IsNullOrWhiteSpace(message) && (imageFilePaths is null || imageFilePaths.Count == 0))
            throw new ArgumentException("의견 또는 이미지를 첨부하세요.", nameof(message));
        if (message.Length > 10_000)
            throw new ArgumentOutOfRangeException(nameof(message), "의견은 10,000자 이하여야 합니다.");

        Write(BinaryLogLevel.Information, FeedbackStartedEventId, "Report.Feedback",
            "Feedback upload started", new Dictionary<string, string> { ["logIncluded"] = includeDiagnosticLog ? "true" : "false" });
        // Sealing happens inside the try, so a failure there is also logged as a failed upload.
        // The catch also covers cancellation and always rethrows.
        try
        {
            // The sealed log snapshot preserves the operation immediately before the user chose Send.
            var logFilePath = includeDiagnosticLog ? SealDiagnosticLogForUpload() : null;
            var result = await reportApi.UploadAsync(message, logFilePath, imageFilePaths, cancellationToken);
            Write(BinaryLogLevel.Information, FeedbackSucceededEventId, "Report.Feedback", "Feedback upload completed");
            return result;
        }
        catch
        {
            Write(BinaryLogLevel.Warning, FeedbackFailedEventId, "Report.Feedback", "Feedback upload did not complete");
            throw;
        }
    }

    /// <summary>
    /// Returns the file to upload. For the live session file, it disposes the writer so the upload
    /// reads a complete file. It then starts a new "-continued" file, which becomes the next
    /// attachment, so each later send repeats this rotation.
    /// </summary>
    private string SealDiagnosticLogForUpload()
    {
        lock (logGate)
        {
            if (!string.Equals(diagnosticLogPath, currentLogPath, StringComparison.Ordinal))
            {
                // A crash-preserved file is already immutable; do not merge a new session into it.
                return diagnosticLogPath;
            }

            logWriter?.Dispose();
            var sealedPath = currentLogPath;
            currentLogPath = Path.Combine(logDirectory,
                $"session-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}-continued.xlogb");
            diagnosticLogPath = currentLogPath;
            logWriter = new BinaryLogWriter(currentLogPath, CompressionLevel.Optimal);
            // Writes through the writer directly because logGate is already held. The
            // session-start event id marks the beginning of the new file.
            logWriter.Write(BinaryLogLevel.Information, SessionStartedEventId, "Application.Lifetime",
                "Session log continued after diagnostic upload",
                new Dictionary<string, string> { ["platform"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsAndroid() ? "android" : "other" });
            logWriter.Flush();
            return sealedPath;
        }
    }

    /// <summary>
    /// Static so it can run before any instance exists. It also creates the directory if it is
    /// missing.
    /// </summary>
    internal static void ApplyRetention(string logDirectory, DateTimeOffset now)
    {
        Directory.CreateDirectory(logDirectory);
        var ordered = new DirectoryInfo(logDirectory)
            .EnumerateFiles("*.xlogb", SearchOption.TopDirectoryOnly)
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ToList();
        // Age pruning comes first and removes anything last written more than 14 days before now.
        foreach (var file in ordered.Where(file => now - file.LastWriteTimeUtc > MaximumRetainedAge).ToArray())
        {
            TryDelete(file);
            ordered.Remove(file);
        }

        // Files reported as missing count as zero bytes.
        var totalBytes = ordered.Sum(file => file.Exists ? file.Length : 0);
        // The loop runs while five or more files remain or the total is over 20 MB. This leaves at
        // most four earlier logs beside the next session file; for example, six 1 MB files lose
        // the two oldest.
        while (ordered.Count >= MaximumRetainedFiles || totalBytes > MaximumRetainedBytes)
        {
            var oldest = ordered[^1];
            var deletedBytes = oldest.Exists ? oldest.Length : 0;
            // The file leaves the list even if deletion fails, so the loop always ends.
            TryDelete(oldest);
            ordered.RemoveAt(ordered.Count - 1);
            totalBytes -= deletedBytes;
        }
    }

    private void Write(BinaryLogLevel level, int eventId, string category, string message,
        IReadOnlyDictionary<string, string?>? properties = null)
    {
        lock (logGate)
        {
            // Entries written after disposal are dropped without error.
            if (disposed != 0)
            {
                return;
            }

            logWriter!.Write(level, eventId, category, message, properties);
            // Flushing each entry keeps the file on disk usable if the process dies.
            logWriter.Flush();
        }
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        // An ExceptionObject that is not an Exception gives a summary of just the boundary name.
        WriteCritical("AppDomain.UnhandledException", args.ExceptionObject as Exception);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs args)
    {
        WriteCritical("TaskScheduler.UnobservedTaskException", args.Exception);
    }

    /// <summary>
    /// Records only the boundary name and exception type, for example
    /// "AppDomain.UnhandledException:System.InvalidOperationException", never the message or stack
    /// trace.
    /// </summary>
    private void WriteCritical(string boundary, Exception? exception)
    {
        var exceptionType = exception?.GetType().FullName;
        var summary = exceptionType is null ? boundary : boundary + ":" + exceptionType;
        // Failures may happen after logWriter is closed, so the critical file retains them independently.
        CriticalLogFile.TryWrite(criticalLogPath, summary);
    }

    /// <summary>
    /// Swallows only I/O and access errors; any other exception propagates.
    /// </summary>
    private static void TryDelete(FileInfo file)
    {
        try
        {
            file.Delete();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Another process may briefly hold a log file; retention stays non-fatal.
        }
    }
}
