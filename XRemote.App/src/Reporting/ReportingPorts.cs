namespace XRemote.App.Reporting;

public interface ITextClipboard
{
    Task SetTextAsync(string text);
}

/// <summary>
/// Picks images for feedback and keeps app-private temporary copies of them until they are sent or
/// cleared.
/// </summary>
public interface IFeedbackImagePicker
{
    /// <summary>An empty list means the user picked nothing.</summary>
    Task<IReadOnlyList<FeedbackImageAttachment>> PickAsync(CancellationToken cancellationToken);
    void DeleteTemporaryFiles(IReadOnlyList<FeedbackImageAttachment> attachments);
}

/// <summary>One picked image: the text shown in the form and the temporary copy that is uploaded.</summary>
public sealed record FeedbackImageAttachment(string DisplayText, string UploadPath);

/// <summary>Records the RDP connection stages into the session log that feedback can attach.</summary>
public interface IXRemoteConnectionDiagnostics
{
    void Record(RdpDiagnosticStage stage, RdpDiagnosticResult result,
        IReadOnlyDictionary<string, string?>? properties = null);
}

/// <summary>Each stage is logged with event id 2000 plus its value, so members keep their order.</summary>
public enum RdpDiagnosticStage
{
    Connecting,
    Connected,
    LoginCompleted,
    AppliedSettings,
    Disconnected,
}

public enum RdpDiagnosticResult
{
    Succeeded,
    Rejected,
    TimedOut,
    Failed,
    Cancelled,
}
