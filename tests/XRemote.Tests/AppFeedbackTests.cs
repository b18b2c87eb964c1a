using XRemote.App.Reporting;
using XRemote.App.ViewModels;
using XRemote.Core;

namespace XRemote.Tests;

/// <summary>
/// The feedback form of the connection window, through ShellViewModel as App creates it, over the
/// real reporting runtime and profile store on temporary files.
/// </summary>
public sealed class AppFeedbackTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, so one test's profiles, session logs and running
    /// markers never reach another's. Dispose removes the folder with everything in it.
    /// </summary>
    private readonly string dataDirectory = Directory.CreateTempSubdirectory("xremote-feedback-").FullName;

    public void Dispose() => Directory.Delete(dataDirectory, recursive: true);

    private async Task<(ShellViewModel Shell, JsonProfileStore Store)> StartAsync(XRemoteReportingRuntime runtime)
    {
        var store = new JsonProfileStore(Path.Combine(dataDirectory, "profiles.json"));
        var shell = new ShellViewModel(store, feedbackSender: runtime, textClipboard: new Clipboard(), uiDispatcher: new InlineUi());
        await shell.InitializeAsync();
        return (shell, store);
    }

    [Fact]
    public async Task FeedbackFormAttachesSessionLogButRefusesToSendWithoutProductKey()
    {
        using var runtime = XRemoteReportingRuntime.Create(dataDirectory, productKey: null);
        var (shell, store) = await StartAsync(runtime);
        using (store)
        await using (shell)
        {
            var form = shell.Feedback;
            form.OpenCommand.Execute(null);
            form.Message = "연결이 자주 끊깁니다";
            form.IncludeDiagnosticLog = true;
            // The attachment summary is filled in asynchronously, so the test waits for the
            // session log name before asserting on it.
            await Until(() => form.AttachmentSummary.StartsWith("session-"));

            Assert.True(shell.IsFeedbackVisible);
            Assert.Equal("연결이 자주 끊깁니다", form.Message);
            // The summary is the log's file name, then " · ", then a size in B or KB, either whole
            // or with a fraction (for example "… · 12.5 KB").
            Assert.Matches(@"^session-.*\.xlogb · \d+(\.\d+)? (B|KB)$", form.AttachmentSummary);
            Assert.Equal(runtime.AvailabilityMessage, form.StatusMessage);
            Assert.Contains("XLAB_REPORT_PRODUCT_KEY", form.AvailabilityMessage);
            // With no product key the gate holds twice: the command stays disabled, and calling
            // the runtime directly throws as well.
            Assert.False(form.SendCommand.CanExecute(null));
            await Assert.ThrowsAsync<InvalidOperationException>(
                () => runtime.SendFeedbackAsync(form.Message, true, null, CancellationToken.None));
        }
    }

    [Fact]
    public async Task RunThatDidNotEndCleanlyShowsCrashNoticeWithItsLogUntilARunEndsCleanly()
    {
        // Never disposed: the run "ends" with its running marker left behind.
        var crashed = XRemoteReportingRuntime.Create(dataDirectory, productKey: null);
        var crashedLog = (await crashed.GetCurrentLogInfoAsync(CancellationToken.None))!.FileName;
        await Task.Delay(1100); // session log names carry the second

        using (var next = XRemoteReportingRuntime.Create(dataDirectory, productKey: null))
        {
            var (shell, store) = await StartAsync(next);
            using (store)
            await using (shell)
            {
                Assert.Contains("비정상 종료", shell.NoticeMessage);
                Assert.True(shell.IsFeedbackVisible);
                // The crash notice opens the form but leaves the crashed run's log unattached
                // until the user opts in.
                Assert.False(shell.Feedback.IncludeDiagnosticLog);
                // The current log is still the crashed run's log, not a new one. The delay above
                // keeps the two runs' file names apart, so this equality cannot pass by accident.
                Assert.Equal(crashedLog, (await next.GetCurrentLogInfoAsync(CancellationToken.None))!.FileName);
            }
        }

        // This run starts while `crashed` is still undisposed, yet it reports no crash. The
        // cleanly disposed `next` run is what cleared it.
        using var clean = XRemoteReportingRuntime.Create(dataDirectory, productKey: null);
        Assert.False(clean.PreviousRunCrashed);
        // Disposed only after the check, so the result above cannot come from this run ending
        // cleanly.
        crashed.Dispose();
    }
}
