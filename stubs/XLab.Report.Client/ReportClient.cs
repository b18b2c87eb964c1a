// Stand-in for the maker's report client library (XLab.Report.Client), which no registry serves.
// Written from its callers in XRemote.App (Reporting/XRemoteReportApi.cs, XRemoteReportingRuntime.cs,
// ViewModels/FeedbackViewModel.cs): only the members they use.
using System.Net.Http.Headers;
using System.Text.Json;

namespace XLab.Report.Client;

/// <summary>Where and as what a report is sent.</summary>
public sealed class ReportClientOptions
{
    public required Uri Endpoint { get; init; }
    public required string Product { get; init; }
    public required string Version { get; init; }
    public required string ProductKey { get; init; }
    /// <summary>Kept for the caller; this stand-in keeps no state of its own.</summary>
    public string? StateDirectory { get; init; }
}

/// <summary>The service's answer to an accepted report.</summary>
public sealed record ReportResult(string ReportId);

/// <summary>
/// Uploads a report (message, optional log file, optional images) to the endpoint as
/// multipart/form-data and returns the receipt id the service answers.
/// </summary>
public sealed class ReportClient : IDisposable
{
    /// <summary>When set to an absolute URI, replaces <see cref="ReportClientOptions.Endpoint"/>.</summary>
    public const string EndpointVariable = "XLAB_REPORT_ENDPOINT";
    public const string ProductKeyHeader = "X-Product-Key";

    private readonly ReportClientOptions options;
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    private readonly Uri endpoint;

    public ReportClient(ReportClientOptions options, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        this.options = options;
        ownsHttp = httpClient is null;
        http = httpClient ?? new HttpClient();
        endpoint = Uri.TryCreate(Environment.GetEnvironmentVariable(EndpointVariable), UriKind.Absolute, out var overridden)
            ? overridden
            : options.Endpoint;
    }

    /// <exception cref="HttpRequestException">The service refused the report or could not be reached.</exception>
    /// <exception cref="InvalidDataException">The service answered without a receipt id.</exception>
    public async Task<ReportResult> SendAsync(string message, string? logFilePath = null,
        CancellationToken cancellationToken = default, IReadOnlyList<string>? imageFilePaths = null)
    {
        var streams = new List<Stream>();
        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(options.Product), "product");
            form.Add(new StringContent(options.Version), "version");
            form.Add(new StringContent(message ?? ""), "message");
            if (!string.IsNullOrEmpty(logFilePath))
                form.Add(FileContent(logFilePath, streams), "log", Path.GetFileName(logFilePath));
            foreach (var image in imageFilePaths ?? [])
                form.Add(FileContent(image, streams), "image", Path.GetFileName(image));

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = form };
            request.Headers.Add(ProductKeyHeader, options.ProductKey);
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"Report refused: {(int)response.StatusCode} {body.Trim()}", null, response.StatusCode);
            try
            {
                using var json = JsonDocument.Parse(body);
                var id = json.RootElement.GetProperty("reportId").GetString();
                if (string.IsNullOrWhiteSpace(id))
                    throw new InvalidDataException("The report service answered an empty receipt id.");
                return new ReportResult(id);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                throw new InvalidDataException("The report service answered without a receipt id.", ex);
            }
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout, not the caller's cancellation.
            throw new HttpRequestException("The report service did not answer in time.", ex);
        }
        finally
        {
            foreach (var stream in streams)
                stream.Dispose();
        }
    }

    private static StreamContent FileContent(string path, List<Stream> streams)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        streams.Add(stream);
        var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return content;
    }

    public void Dispose()
    {
        if (ownsHttp)
            http.Dispose();
    }
}
