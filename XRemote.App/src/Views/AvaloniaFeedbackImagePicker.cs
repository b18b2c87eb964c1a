using Avalonia.Platform.Storage;
using Avalonia.Threading;
using XRemote.App.Reporting;

namespace XRemote.App.Views;

/// <summary>
/// 의견에 첨부할 이미지를 고르고, 보내거나 지울 때까지 앱 전용 임시 폴더에 복사본을 둔다.
/// </summary>
public sealed class AvaloniaFeedbackImagePicker : IFeedbackImagePicker
{
    private static readonly FilePickerFileType Images = new("이미지")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp"]
    };

    private readonly string temporaryRoot;

    public AvaloniaFeedbackImagePicker(string? temporaryRoot = null)
    {
        this.temporaryRoot = temporaryRoot ?? Path.Combine(Path.GetTempPath(), "xRemote", "feedback-images");
    }

    public Task<IReadOnlyList<FeedbackImageAttachment>> PickAsync(CancellationToken cancellationToken) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var files = await AvaloniaWindows.Owner().StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "첨부할 이미지 선택",
                AllowMultiple = true,
                FileTypeFilter = [Images],
            });
            var picked = new List<FeedbackImageAttachment>(files.Count);
            // Each pick gets its own folder so that copies with the same name never collide.
            var folder = Path.Combine(temporaryRoot, Guid.NewGuid().ToString("N"));
            foreach (var file in files)
            {
                Directory.CreateDirectory(folder);
                var copy = Path.Combine(folder, Path.GetFileName(file.Name));
                await using (var source = await file.OpenReadAsync())
                await using (var target = File.Create(copy))
                {
                    await source.CopyToAsync(target, cancellationToken);
                }

                picked.Add(new FeedbackImageAttachment(file.Name, copy));
            }

            return (IReadOnlyList<FeedbackImageAttachment>)picked;
        });

    public void DeleteTemporaryFiles(IReadOnlyList<FeedbackImageAttachment> attachments)
    {
        foreach (var attachment in attachments)
        {
            // Only copies inside this picker's own folder are ever deleted.
            var path = Path.GetFullPath(attachment.UploadPath);
            if (!path.StartsWith(Path.GetFullPath(temporaryRoot) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                File.Delete(path);
                var folder = Path.GetDirectoryName(path);
                if (folder is not null && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A copy still in use stays until the next clean-up of the temporary folder.
            }
        }
    }
}
