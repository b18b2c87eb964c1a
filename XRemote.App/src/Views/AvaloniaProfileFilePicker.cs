/*
 * Opens .rdp files and saves .rdp or JSON text through the platform storage dialogs, each run on
 * the UI thread and owned by AvaloniaWindows.Owner. Opening yields null when nothing is chosen,
 * otherwise the file name and the content read by RdpFileContentReader. Both save methods go
 * through SaveAsync, which returns false on cancel and otherwise replaces the file's content with
 * the given text.
 */
using System.Text;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using XRemote.App.Platform;

namespace XRemote.App.Views;

/// <summary>.rdp 파일을 열고 저장하며 진단 보고서를 저장하는 Avalonia 파일 대화 상자.</summary>
public sealed class AvaloniaProfileFilePicker : IProfileFilePicker
{
    private static readonly FilePickerFileType RdpFiles = new("원격 데스크톱 파일") { Patterns = ["*.rdp"] };
    private static readonly FilePickerFileType JsonFiles = new("JSON 파일") { Patterns = ["*.json"] };

    public Task<RdpFileSelection?> OpenRdpFileAsync(CancellationToken cancellationToken) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var files = await AvaloniaWindows.Owner().StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "RDP 파일 열기",
                AllowMultiple = false,
                FileTypeFilter = [RdpFiles],
            });
            // A dismissed dialog returns no files, which becomes null rather than an exception.
            if (files.Count == 0)
            {
                return null;
            }

            // AllowMultiple is false, so the first entry is the whole selection.
            await using var stream = await files[0].OpenReadAsync();
            var content = await RdpFileContentReader.ReadAsync(stream, cancellationToken);
            return new RdpFileSelection(files[0].Name, content);
        });

    public Task<bool> SaveRdpFileAsync(string suggestedFileName, string content, CancellationToken cancellationToken) =>
        SaveAsync("RDP 파일로 저장", suggestedFileName, "rdp", RdpFiles, content, cancellationToken);

    public Task<bool> SaveDiagnosticReportAsync(string suggestedFileName, string content, CancellationToken cancellationToken) =>
        SaveAsync("진단 보고서 저장", suggestedFileName, "json", JsonFiles, content, cancellationToken);

    private static Task<bool> SaveAsync(string title, string suggestedFileName, string extension,
        FilePickerFileType type, string content, CancellationToken cancellationToken) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var file = await AvaloniaWindows.Owner().StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = title,
                SuggestedFileName = suggestedFileName,
                DefaultExtension = extension,
                FileTypeChoices = [type],
                ShowOverwritePrompt = true,
            });
            // Null means the save dialog was cancelled, and nothing is written.
            if (file is null)
            {
                return false;
            }

            await using var stream = await file.OpenWriteAsync();
            // Truncating first means a shorter new text leaves no bytes of an overwritten file
            // behind.
            stream.SetLength(0);
            // UTF8Encoding(false) writes no byte order mark. The writer is declared after the
            // stream, so it is disposed and flushed first.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await writer.WriteAsync(content.AsMemory(), cancellationToken);
            return true;
        });
}
