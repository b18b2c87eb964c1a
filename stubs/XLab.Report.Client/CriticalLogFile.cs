// Stand-in for the maker's report client library (XLab.Report.Client), which no registry serves.
// Written from its callers in XRemote.App (Reporting/XRemoteReportingRuntime.cs): only the members
// they use.
namespace XLab.Report.Client;

/// <summary>
/// Last-resort failure file, written without a <see cref="BinaryLogWriter"/> so it works after the
/// session log is closed.
/// </summary>
public static class CriticalLogFile
{
    private static readonly object Gate = new();

    /// <summary>Appends "UTC time, tab, summary" as one line. Never throws; false when nothing was written.</summary>
    public static bool TryWrite(string path, string summary)
    {
        try
        {
            var line = DateTimeOffset.UtcNow.ToString("O") + "\t" + summary.ReplaceLineEndings(" ") + Environment.NewLine;
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.AppendAllText(path, line);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}
