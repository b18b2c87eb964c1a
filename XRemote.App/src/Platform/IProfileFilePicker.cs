/*
 * Abstracts opening and saving RDP profile files. Saving a diagnostic report has a default body
 * that returns false, so implementers may leave it out.
 */
namespace XRemote.App.Platform;

public interface IProfileFilePicker
{
    Task<RdpFileSelection?> OpenRdpFileAsync(CancellationToken cancellationToken);
    Task<bool> SaveRdpFileAsync(string suggestedFileName, string content, CancellationToken cancellationToken);

    Task<bool> SaveDiagnosticReportAsync(string suggestedFileName, string content, CancellationToken cancellationToken)
        => Task.FromResult(false);
}
