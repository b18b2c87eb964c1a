namespace XRemote.App.Reporting;

/// <summary>Name and size of the diagnostic log that can be attached to feedback.</summary>
public sealed record FeedbackAttachmentInfo(string FileName, long SizeBytes)
{
    public string DisplayText => FileName + " · " + FormatSize(SizeBytes);

    /// <summary>
    /// The thresholds are binary with up to two decimals: 1536 gives "1.5 KB" and 1048576 gives "1
    /// MB".
    /// </summary>
    internal static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 => $"{bytes / (1024d * 1024d):0.##} MB",
        >= 1024L => $"{bytes / 1024d:0.##} KB",
        _ => $"{bytes} B",
    };
}
