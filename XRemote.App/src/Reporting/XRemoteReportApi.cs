/*
 * Wraps one ReportClient set up for this product and passes each upload to its SendAsync, changing
 * only which log file and which images go along. The constructor checks its three strings, then
 * fixes the endpoint, product name, version, key and state directory in the options. The instance
 * owns the client until Dispose.
 */
using System.Reflection;
using XLab.Report.Client;

namespace XRemote.App.Reporting;

/// <summary>
/// Upload adapter for the XRemote product.
/// </summary>
public sealed class XRemoteReportApi : IDisposable
{
    public const string ProductName = "xremote";
    public static readonly Uri ServiceEndpoint = new("https://reports.example/report-api/");

    private readonly ReportClient client;
    private readonly string criticalLogPath;

    public XRemoteReportApi(string productKey, string stateDirectory, string criticalLogPath, HttpClient? httpClient = null)
    {
        // A null, empty or whitespace key, state directory or critical log path throws before any
        // client is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(productKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(criticalLogPath);
        this.criticalLogPath = criticalLogPath;
        var options = new ReportClientOptions
        {
            Endpoint = ServiceEndpoint,
            Product = ProductName,
            Version = ResolveVersion(),
            ProductKey = productKey,
            StateDirectory = stateDirectory,
        };
        client = new ReportClient(options, httpClient);
    }

    /// <summary>
    /// Sends the critical log path given at construction, the file the reporting runtime writes
    /// exception summaries to.
    /// </summary>
    public Task<ReportResult> UploadCriticalLogAsync(string userMessage, CancellationToken cancellationToken)
    {
        return client.SendAsync(userMessage, criticalLogPath, cancellationToken);
    }

    public Task<ReportResult> UploadLogAsync(string logFilePath, string userMessage, CancellationToken cancellationToken)
    {
        return client.SendAsync(userMessage, logFilePath, cancellationToken);
    }

    public Task<ReportResult> UploadFeedbackAsync(string userMessage, CancellationToken cancellationToken)
    {
        // No log path is passed, so only the message is sent.
        return client.SendAsync(userMessage, cancellationToken: cancellationToken);
    }

    public Task<ReportResult> UploadAsync(string userMessage, string? logFilePath,
        IReadOnlyList<string>? imageFilePaths, CancellationToken cancellationToken)
    {
        return client.SendAsync(userMessage, logFilePath, cancellationToken, imageFilePaths: imageFilePaths);
    }

    private static string ResolveVersion()
    {
        var assembly = Assembly.GetEntryAssembly();
        // The entry assembly supplies the version only when its name starts with "XRemote."; under
        // any other host, such as a test runner, this library's own assembly is used.
        assembly = assembly?.GetName().Name?.StartsWith("XRemote.", StringComparison.Ordinal) == true
            ? assembly
            : typeof(XRemoteReportApi).Assembly;
        // Build metadata after the first '+' is dropped, so "1.4.0+abc123" becomes "1.4.0".
        // Without the attribute the assembly version is used, and "0.0.0" is the last resort.
        var value = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+', 2)[0] ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        // Caps the version string at 40 characters.
        return value[..Math.Min(value.Length, 40)];
    }

    public void Dispose()
    {
        client.Dispose();
    }
}
