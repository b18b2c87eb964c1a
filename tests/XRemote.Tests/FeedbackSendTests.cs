/*
 * Sends feedback through FeedbackViewModel over the real reporting runtime and checks what a
 * separate report server process stored on disk. The server starts lazily, once per test process.
 * Each test builds a runtime whose endpoint environment variable points at that server's port,
 * opens the form, sends, and records any receipt. The receipt both names the server's folder for
 * that report and marks the folder for deletion in Dispose. Temporary data and image folders are
 * per test instance; the report folder is shared.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using XRemote.App.Reporting;
using XRemote.App.ViewModels;
using XRemote.App.Views;

namespace XRemote.Tests;

/// <summary>
/// Sending feedback through FeedbackViewModel over the real reporting runtime, to the stand-in
/// report server (stubs/ReportServer) started in a process of its own and reached the README's way, through
/// XLAB_REPORT_ENDPOINT.
/// </summary>
public sealed class FeedbackSendTests : IDisposable
{
    /// <summary>
    /// Static and lazy, so the first test that reads Value starts the server and every later test
    /// in the process reuses the same port and folder.
    /// </summary>
    private static readonly Lazy<(int Port, string Folder)> Server = new(StartServer);
    private readonly string dataDirectory = Directory.CreateTempSubdirectory("xremote-send-").FullName;
    private readonly Clipboard clipboard = new();
    private readonly Picker picker;

    public FeedbackSendTests() => picker = new Picker(Path.Combine(dataDirectory, "images"));

    private readonly List<string> receipts = [];

    public void Dispose()
    {
        Directory.Delete(dataDirectory, recursive: true);
        // Only reports whose send produced a receipt are listed here, so a failed or cancelled
        // send leaves nothing to delete on the server side.
        foreach (var receipt in receipts) Directory.Delete(Stored(receipt), recursive: true);
    }

    private static (int, string) StartServer()
    {
        var port = FreePort();
        // Shared by runs; each test deletes the reports it sent.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "xremote-test-reports")).FullName;
        // A process of its own, so nothing connects before its listener has started (the first line it
        // writes): the runtime's listener fails if a connection comes in while it starts.
        var server = Process.Start(new ProcessStartInfo("dotnet", [Assembly.Load("ReportServer").Location, "--port", $"{port}", "--dir", folder])
        {
            RedirectStandardOutput = true,
        })!;
        // Ties the server's lifetime to the test process, since the Lazy never disposes it.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        // Blocks until the server prints its first line, which it writes once listening, so no
        // test connects early.
        server.StandardOutput.ReadLine();
        return (port, folder);
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS pick an unused port; disposing the probe frees it again
        // for the server to take.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private XRemoteReportingRuntime Runtime(int port)
    {
        // Set before Create so the runtime built on the next line targets this port; tests pass
        // either the shared server's port or a listener of their own.
        Environment.SetEnvironmentVariable(XLab.Report.Client.ReportClient.EndpointVariable, $"http://127.0.0.1:{port}/");
        return XRemoteReportingRuntime.Create(dataDirectory, "test-product-key");
    }

    private FeedbackViewModel Open(XRemoteReportingRuntime runtime)
    {
        var form = new FeedbackViewModel(runtime, clipboard, new InlineUi(), CancellationToken.None, picker);
        form.OpenCommand.Execute(null);
        return form;
    }

    private async Task SendAsync(FeedbackViewModel form)
    {
        form.SendCommand.Execute(null);
        // Send runs in the background, so this polls until IsSending drops instead of awaiting the
        // command.
        await Until(() => !form.IsSending);
        // ReceiptId is recorded only when HasReceipt is true; on failure it stays empty.
        if (form.HasReceipt) receipts.Add(form.ReceiptId);
    }

    /// <summary>
    /// Resolves a path under the server's folder as folder/receipt/path..., e.g. Stored(id,
    /// "message.txt").
    /// </summary>
    private static string Stored(string receipt, params string[] path) => Path.Combine([Server.Value.Folder, receipt, .. path]);

    [Fact]
    public async Task SentMessageShowsCopyableReceiptAndServerHoldsTheMessage()
    {
        using var runtime = Runtime(Server.Value.Port);
        using var form = Open(runtime);
        form.Message = "전체 화면에서 창이 멈춥니다";
        await SendAsync(form);

        Assert.StartsWith("XR-", form.ReceiptId);
        form.CopyReceiptCommand.Execute(null);
        Assert.Equal(form.ReceiptId, clipboard.Text);
        Assert.Equal("전체 화면에서 창이 멈춥니다", File.ReadAllText(Stored(form.ReceiptId, "message.txt")));
        // The server's report.txt carries the product name the runtime reported.
        Assert.Contains("product=xremote", File.ReadAllText(Stored(form.ReceiptId, "report.txt")));
    }

    [Fact]
    public async Task DiagnosticLogIsSealedForUploadAndLoggingGoesOnInContinuedFile()
    {
        using var runtime = Runtime(Server.Value.Port);
        using var form = Open(runtime);
        form.Message = "로그를 함께 보냅니다";
        form.IncludeDiagnosticLog = true;
        // Turning the log on seals the current session log asynchronously; the summary starts with
        // the sealed file's name once that is done.
        await Until(() => form.AttachmentSummary.StartsWith("session-"));
        // The summary's text before " · " is the sealed file name inside the data directory's logs
        // folder.
        var sealedLog = new FileInfo(Path.Combine(dataDirectory, "logs", form.AttachmentSummary.Split(" · ")[0]));
        Assert.Equal(new FeedbackAttachmentInfo(sealedLog.Name, sealedLog.Length).DisplayText, form.AttachmentSummary);
        await SendAsync(form);

        var uploaded = Directory.GetFiles(Stored(form.ReceiptId, "log")).Single();
        // After sealing, the runtime writes to a new file whose name ends in -continued.xlogb.
        var continued = (await runtime.GetCurrentLogInfoAsync(CancellationToken.None))!.FileName;
        Assert.EndsWith("-continued.xlogb", continued);
        var continuedPath = Path.Combine(dataDirectory, "logs", continued);
        var before = new FileInfo(continuedPath).Length;
        runtime.Record(RdpDiagnosticStage.Connecting, RdpDiagnosticResult.Succeeded);
        // A recorded diagnostic lands in the continued file, so logging did not stop when the
        // earlier file was sealed.
        Assert.True(new FileInfo(continuedPath).Length > before);
        Assert.Equal(File.ReadAllBytes(sealedLog.FullName), File.ReadAllBytes(uploaded));
    }

    [Fact]
    public async Task ClearedImagesLoseTheirCopiesAndAnImageAloneCanBeSent()
    {
        using var runtime = Runtime(Server.Value.Port);
        using var form = Open(runtime);
        form.SelectImagesCommand.Execute(null);
        var cleared = picker.Last;
        Assert.Equal("이미지 1개 · screen.png", form.ImageSummary);
        form.ClearImagesCommand.Execute(null);
        // Clearing deletes the picked copy on disk, not just the list entry.
        Assert.False(File.Exists(cleared));
        // With no message and no images, sending is disabled.
        Assert.False(form.SendCommand.CanExecute(null));

        form.SelectImagesCommand.Execute(null);
        var image = File.ReadAllBytes(picker.Last);
        await SendAsync(form);

        Assert.Equal(image, File.ReadAllBytes(Directory.GetFiles(Stored(form.ReceiptId, "images")).Single()));
        // The message is empty, yet the report is still stored with an empty message.txt.
        Assert.Equal("", File.ReadAllText(Stored(form.ReceiptId, "message.txt")));
        // A successful send deletes the image copies and clears the form's images.
        Assert.False(File.Exists(picker.Last));
        Assert.False(form.HasImages);
    }

    [Fact]
    public async Task CancelledOrRefusedSendKeepsTheImagesForARetry()
    {
        // A service that takes the connection and never answers; once stopped, it refuses it.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var runtime = Runtime(((IPEndPoint)silent.LocalEndpoint).Port);
        using var form = Open(runtime);
        form.SelectImagesCommand.Execute(null);
        form.SendCommand.Execute(null);
        // Checked straight after Execute, while the request is still waiting on the silent
        // listener.
        Assert.True(form.IsSending);
        form.CancelCommand.Execute(null);
        await Until(() => !form.IsSending);
        Assert.Equal("의견 보내기를 취소했습니다. 다시 시도할 수 있습니다.", form.StatusMessage);
        Assert.True(form.IsVisible);

        // Once stopped, the port refuses connections, so the retry fails at once rather than
        // hanging.
        silent.Stop();
        await SendAsync(form);
        Assert.StartsWith("의견을 보내지 못했습니다.", form.StatusMessage);
        Assert.Equal("", form.ReceiptId);
        // A failed send keeps the images and their files for another try.
        Assert.True(form.HasImages);
        Assert.True(File.Exists(picker.Last));
    }

    [Fact]
    public void StartKeepsOnlyTheNewestLogsWithinTheRetainedCountAndSize()
    {
        var logs = Directory.CreateDirectory(Path.Combine(dataDirectory, "logs")).FullName;
        // old-0 is newest, and each later file is an hour older. The first three add up to 1024 +
        // 1024 + (20 MiB − 2048) = exactly 20 MiB, so old-3's extra 1024 bytes would pass the
        // total.
        long[] sizes = [1024, 1024, 20L * 1024 * 1024 - 2048, 1024, 1024, 1024];
        for (var i = 0; i < sizes.Length; i++)
        {
            var path = Path.Combine(logs, $"old-{i}.xlogb");
            using (var file = File.Create(path)) file.SetLength(sizes[i]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddHours(-1 - i));
        }

        // Create with a null product key still runs the log retention at start.
        using var runtime = XRemoteReportingRuntime.Create(dataDirectory, productKey: null);

        // Two go for the count (at most 5 with the new session log), then old-3 for the 20 MiB total.
        var kept = Directory.GetFiles(logs).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(["old-0.xlogb", "old-1.xlogb", "old-2.xlogb"], kept[..3]);
        // Beyond the three kept old logs, exactly one other file remains: the new session log.
        Assert.StartsWith("session-", Assert.Single(kept[3..]));
    }

    /// <summary>Plays the user's pick: each pick copies one image into its own folder, as the App's picker does.</summary>
    private sealed class Picker(string root) : IFeedbackImagePicker
    {
        /// <summary>
        /// The app's picker is used only for deletion, so the test deletes copies the same way the
        /// program does.
        /// </summary>
        private readonly AvaloniaFeedbackImagePicker app = new(root);
        public string Last { get; private set; } = "";

        public Task<IReadOnlyList<FeedbackImageAttachment>> PickAsync(CancellationToken cancellationToken)
        {
            // A fresh GUID-named folder per pick means each pick gets a distinct path in Last.
            Last = Path.Combine(Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName, "screen.png");
            // A GUID after the fixed leading bytes makes each pick's content unique, so byte
            // comparisons tell picks apart.
            File.WriteAllBytes(Last, [0x89, (byte)'P', (byte)'N', (byte)'G', .. Guid.NewGuid().ToByteArray()]);
            return Task.FromResult<IReadOnlyList<FeedbackImageAttachment>>([new("screen.png", Last)]);
        }

        /// <summary>
        /// Delegates so clearing and successful sends remove the copies exactly as the app would.
        /// </summary>
        public void DeleteTemporaryFiles(IReadOnlyList<FeedbackImageAttachment> attachments) => app.DeleteTemporaryFiles(attachments);
    }
}
