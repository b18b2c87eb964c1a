/*
 * Contract the feedback UI uses to check whether sending is available, show the attachable log's
 * name and size, and upload a message with an optional log and images.
 */
using XLab.Report.Client;

namespace XRemote.App.Reporting;

public interface IXRemoteFeedbackSender
{
    bool IsConfigured { get; }

    string AvailabilityMessage { get; }

    bool PreviousRunCrashed => false;

    Task<FeedbackAttachmentInfo?> GetCurrentLogInfoAsync(CancellationToken cancellationToken);

    Task<ReportResult> SendFeedbackAsync(string message, bool includeDiagnosticLog,
        IReadOnlyList<string>? imageFilePaths, CancellationToken cancellationToken);
}
