/*
 * Runs a feedback dialog. The user types a message of at most 10,000 characters, may agree to
 * attach the diagnostic log and may pick images, then sends everything through
 * IXRemoteFeedbackSender and gets back a receipt id that can be copied to the clipboard. The
 * commands are AsyncDelegateCommands whose can-execute checks read this object's state, so each
 * setter that changes that state calls RaiseCommands. A send runs under a token source linked to
 * the lifetime token, and results from awaited work reach the properties through IUiDispatcher.
 * Picked images are temporary files that go back to the picker for deletion whenever they are
 * cleared or replaced, after a successful send, when the dialog closes and on Dispose.
 * UnavailableFeedbackSender is a sender that reports itself unconfigured and fails every send.
 */
using System.ComponentModel;
using System.Windows.Input;
using XLab.Report.Client;
using XRemote.App.Reporting;

namespace XRemote.App.ViewModels;

public sealed class FeedbackViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly IXRemoteFeedbackSender sender;
    private readonly ITextClipboard clipboard;
    private readonly IUiDispatcher ui;
    /// <summary>
    /// Passed to the log lookup and the image picker, and used as the parent of each send's linked
    /// source, so cancelling it aborts all of them.
    /// </summary>
    private readonly CancellationToken lifetimeToken;
    private readonly IFeedbackImagePicker? imagePicker;
    /// <summary>
    /// Non-null only while SendAsync runs, so CancelAsync and Dispose can cancel the send in
    /// flight.
    /// </summary>
    private CancellationTokenSource? sendCancellation;
    private bool includeDiagnosticLog;
    private bool isVisible;
    private bool isSending;
    /// <summary>
    /// An int so Dispose can use Interlocked.Exchange to run its body once.
    /// </summary>
    private int disposed;
    private string message = "";
    private string attachmentSummary = "첨부하지 않음";
    private string statusMessage = "";
    private string receiptId = "";
    /// <summary>
    /// Never null: an empty array means no images. The list is replaced as a whole rather than
    /// changed in place.
    /// </summary>
    private IReadOnlyList<FeedbackImageAttachment> images = Array.Empty<FeedbackImageAttachment>();

    public FeedbackViewModel(
        IXRemoteFeedbackSender sender,
        ITextClipboard clipboard,
        IUiDispatcher uiDispatcher,
        CancellationToken lifetimeToken,
        IFeedbackImagePicker? imagePicker = null)
    {
        this.sender = sender;
        this.clipboard = clipboard;
        this.ui = uiDispatcher;
        this.lifetimeToken = lifetimeToken;
        this.imagePicker = imagePicker;
        OpenCommand = new AsyncDelegateCommand(OpenAsync);
        SendCommand = new AsyncDelegateCommand(SendAsync, () => CanSend);
        CancelCommand = new AsyncDelegateCommand(CancelAsync);
        CopyReceiptCommand = new AsyncDelegateCommand(CopyReceiptAsync, () => HasReceipt);
        // Picking images needs a configured sender, no send running and a picker.
        SelectImagesCommand = new AsyncDelegateCommand(SelectImagesAsync, () => IsConfigured && !IsSending && imagePicker is not null);
        ClearImagesCommand = new AsyncDelegateCommand(ClearImagesAsync, () => !IsSending && images.Count > 0);
    }

    /// <summary>
    /// Prefills the message and shows the dialog but leaves IncludeDiagnosticLog as it is, so the
    /// previous run's log is sent only if the user ticks the option; the receipt is not reset here,
    /// unlike OpenAsync.
    /// </summary>
    public void OpenCrashRecovery()
    {
        Message = "이전 실행이 연결 중 비정상 종료되었습니다. 발생 상황을 적어 주세요.";
        IsVisible = true;
        StatusMessage = "이전 실행 로그가 남아 있습니다. 전송하려면 진단 로그 포함에 직접 동의해 주세요.";
    }

    public bool IsVisible
    {
        get => isVisible;
        private set => Set(ref isVisible, value);
    }

    public string Message
    {
        get => message;
        set
        {
            // A null becomes empty and longer text is cut to its first 10,000 characters, so a
            // pasted 10,250-character text keeps 10,000 and CanSend's length check holds for any
            // value set here.
            value ??= "";
            var bounded = value.Length <= 10000
                ? value
                : value[..10000];
            if (Set(ref message, bounded))
            {
                // CharacterCountText is computed, so it needs its own notification; the commands
                // are raised because CanSend depends on the message.
                OnPropertyChanged(nameof(CharacterCountText));
                RaiseCommands();
            }
        }
    }

    /// <summary>
    /// N0 adds group separators for the current culture, so 1234 characters show as "1,234 /
    /// 10,000" under en-US.
    /// </summary>
    public string CharacterCountText => $"{Message.Length:N0} / 10,000";

    public bool IncludeDiagnosticLog
    {
        get => includeDiagnosticLog;
        set
        {
            // Assigning the same value returns here, so re-ticking an already ticked box does not
            // start another lookup.
            if (!Set(ref includeDiagnosticLog, value))
                return;

            AttachmentSummary = value ? "현재 세션 로그 확인 중…" : "첨부하지 않음";
            // The lookup is not awaited, so the pending text stays until it finishes; unticking
            // resets the summary at once, and the check inside the lookup ignores a result that
            // arrives afterwards.
            if (value)
                _ = LoadAttachmentInfoAsync();
        }
    }

    public bool IsSending
    {
        get => isSending;
        private set
        {
            // IsSending gates Send, SelectImages and ClearImages, so their can-execute checks are
            // raised on each change.
            if (Set(ref isSending, value))
                RaiseCommands();
        }
    }

    /// <summary>
    /// Both are read from the sender on every access, and this class raises no change notification
    /// for them.
    /// </summary>
    public bool IsConfigured => sender.IsConfigured;
    public string AvailabilityMessage => sender.AvailabilityMessage;

    public string AttachmentSummary
    {
        get => attachmentSummary;
        private set => Set(ref attachmentSummary, value);
    }

    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (Set(ref statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => StatusMessage.Length > 0;

    public string ReceiptId
    {
        get => receiptId;
        private set
        {
            if (Set(ref receiptId, value))
            {
                OnPropertyChanged(nameof(HasReceipt));
                RaiseCommands();
            }
        }
    }

    public bool HasReceipt => ReceiptId.Length > 0;
    /// <summary>
    /// Computed from images, so code that replaces the list raises ImageSummary and HasImages
    /// itself.
    /// </summary>
    public string ImageSummary => images.Count == 0 ? "이미지 없음" : $"이미지 {images.Count}개 · {string.Join(", ", images.Select(item => item.DisplayText))}";
    public bool HasImages => images.Count > 0;
    /// <summary>
    /// Needs either a non-blank message or at least one image, so a whitespace-only message with
    /// one image can be sent.
    /// </summary>
    public bool CanSend => IsConfigured && !IsSending
        && (!string.IsNullOrWhiteSpace(Message) || images.Count > 0)
        && Message.Length <= 10000;

    public ICommand OpenCommand { get; }
    public ICommand SendCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand CopyReceiptCommand { get; }
    public ICommand SelectImagesCommand { get; }
    public ICommand ClearImagesCommand { get; }

    /// <summary>
    /// Each open resets the log consent and the receipt and shows the sender's reason when it is
    /// unconfigured; the message and the images are kept.
    /// </summary>
    private Task OpenAsync()
    {
        IncludeDiagnosticLog = false;
        StatusMessage = IsConfigured ? "" : AvailabilityMessage;
        ReceiptId = "";
        IsVisible = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Fetches the current log info and applies it on the UI thread, where a null info shows the
    /// not-found text. Cancellation of the lifetime token is ignored, and the listed I/O errors
    /// show a fixed text without the exception details.
    /// </summary>
    private async Task LoadAttachmentInfoAsync()
    {
        try
        {
            var info = await sender.GetCurrentLogInfoAsync(lifetimeToken);
            await ui.InvokeAsync(() =>
            {
                // The user may have disabled the option while the file I/O was pending.
                if (IncludeDiagnosticLog)
                    AttachmentSummary = info?.DisplayText ?? "현재 세션 로그를 찾을 수 없습니다.";
            });
        }
        catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested)
        {
        }
        // Log file errors may include the full OS path; a stale/grayed view must not
        // disclose or depend on it.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            await ui.InvokeAsync(() => AttachmentSummary = "현재 세션 로그를 확인할 수 없습니다.");
        }
    }


    /// <summary>
    /// CanSend is checked again because the command can still be invoked after its state has
    /// changed.
    /// </summary>
    private async Task SendAsync()
    {
        if (!CanSend)
            return;

        // Linking lets either CancelCommand, through sendCancellation, or the lifetime token stop
        // the send; the using disposes the source only after the finally block has cleared the
        // field.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
        sendCancellation = operation;
        IsSending = true;
        StatusMessage = IncludeDiagnosticLog ? "의견과 진단 로그를 보내는 중…" : "의견을 보내는 중…";
        // Clearing the previous receipt makes HasReceipt false during the send, which disables
        // copying.
        ReceiptId = "";
        try
        {
            // The image paths are copied to an array before the await, so a later change to images
            // does not change what is uploaded.
            var result = await sender.SendFeedbackAsync(
                Message,
                IncludeDiagnosticLog,
                images.Select(item => item.UploadPath).ToArray(),
                operation.Token);
            await ui.InvokeAsync(() =>
            {
                ReceiptId = result.ReportId;
                StatusMessage = "의견을 보냈습니다. 아래 접수 번호를 보관해 주세요.";
                // Images and their temporary files are dropped only after a successful send, so a
                // failed send keeps them and the message for a retry.
                ClearImages();
            });
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // The filter checks this send's own source, so only a cancellation requested by the
            // user or the lifetime token is reported as cancelled.
            await ui.InvokeAsync(() => StatusMessage = "의견 보내기를 취소했습니다. 다시 시도할 수 있습니다.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or ArgumentException)
        {
            // All the listed failures share one message with no details; the
            // InvalidOperationException from UnavailableFeedbackSender would end up here.
            await ui.InvokeAsync(() => StatusMessage = "의견을 보내지 못했습니다. 네트워크와 배포 설정을 확인한 뒤 다시 시도하세요.");
        }
        finally
        {
            // The field is cleared before the await, so CancelAsync cannot reach a source that the
            // using is about to dispose.
            sendCancellation = null;
            // IsSending is reset last, on the UI thread, which enables the commands again.
            await ui.InvokeAsync(() => IsSending = false);
        }
    }

    /// <summary>
    /// An empty selection, such as a dismissed picker, keeps the current images; a non-empty one
    /// first deletes the old temporary files through ClearImages and then replaces the list.
    /// </summary>
    private async Task SelectImagesAsync()
    {
        if (imagePicker is null || IsSending)
            return;

        try
        {
            var selected = await imagePicker.PickAsync(lifetimeToken);
            if (selected.Count == 0)
                return;

            ClearImages();
            images = selected;
            OnPropertyChanged(nameof(ImageSummary));
            OnPropertyChanged(nameof(HasImages));
            RaiseCommands();
            StatusMessage = "선택한 이미지는 보내기 전까지 앱의 임시 저장소에만 보관됩니다.";
        }
        catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            // Messages from InvalidDataException and InvalidOperationException are shown as they
            // are; the other listed errors get a generic text.
            StatusMessage = ex is InvalidDataException or InvalidOperationException
                ? ex.Message
                : "이미지를 선택할 수 없습니다.";
        }
    }

    private Task ClearImagesAsync()
    {
        ClearImages();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Hands the current list to the picker to delete its temporary files before dropping it, then
    /// raises the computed properties and the commands. Without a picker nothing is deleted.
    /// </summary>
    private void ClearImages()
    {
        imagePicker?.DeleteTemporaryFiles(images);
        images = Array.Empty<FeedbackImageAttachment>();
        OnPropertyChanged(nameof(ImageSummary));
        OnPropertyChanged(nameof(HasImages));
        RaiseCommands();
    }

    /// <summary>
    /// Works in two modes: while sending it only requests cancellation and the dialog stays open;
    /// otherwise it closes the dialog.
    /// </summary>
    private Task CancelAsync()
    {
        if (IsSending)
        {
            // SendAsync's cancellation handler reports the result and resets IsSending.
            sendCancellation?.Cancel();
            return Task.CompletedTask;
        }

        // Closing discards the images and their temporary files but keeps the message.
        ClearImages();

        IsVisible = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing without a receipt; only NotSupportedException and UnauthorizedAccessException
    /// are turned into a status text.
    /// </summary>
    private async Task CopyReceiptAsync()
    {
        if (!HasReceipt)
            return;
        try
        {
            await clipboard.SetTextAsync(ReceiptId);
            StatusMessage = "접수 번호를 복사했습니다.";
        }
        catch (Exception ex) when (ex is NotSupportedException or UnauthorizedAccessException)
        {
            StatusMessage = "클립보드에 복사할 수 없습니다. 접수 번호를 직접 선택해 주세요.";
        }
    }

    public void Dispose()
    {
        // Only the first call goes on: it cancels a send in flight and deletes the temporary image
        // files.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;
        sendCancellation?.Cancel();
        ClearImages();
    }

    /// <summary>
    /// The casts rely on each command being built as an AsyncDelegateCommand in the constructor.
    /// OpenCommand and CancelCommand have no can-execute check, so they are not raised.
    /// </summary>
    private void RaiseCommands()
    {
        ((AsyncDelegateCommand)SendCommand).RaiseCanExecuteChanged();
        ((AsyncDelegateCommand)CopyReceiptCommand).RaiseCanExecuteChanged();
        ((AsyncDelegateCommand)SelectImagesCommand).RaiseCanExecuteChanged();
        ((AsyncDelegateCommand)ClearImagesCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns whether the value changed, so callers can raise dependent properties only on a real
    /// change. CallerMemberName makes a setter's call report that property's own name.
    /// </summary>
    private bool Set<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(storage, value))
            return false;
        storage = value;
        OnPropertyChanged(name);
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// A single shared instance: it has no log info, and every send fails with an
/// InvalidOperationException carrying the availability message, while CanSend already blocks
/// sending because IsConfigured is false.
/// </summary>
internal sealed class UnavailableFeedbackSender : IXRemoteFeedbackSender
{
    public static readonly UnavailableFeedbackSender Instance = new();
    public bool IsConfigured => false;
    public string AvailabilityMessage => "이 플랫폼의 배포 설정에 xReport 제품 키가 없어 의견 보내기를 사용할 수 없습니다.";
    public Task<FeedbackAttachmentInfo?> GetCurrentLogInfoAsync(CancellationToken cancellationToken) => Task.FromResult<FeedbackAttachmentInfo?>(null);
    public Task<ReportResult> SendFeedbackAsync(string message, bool includeDiagnosticLog, IReadOnlyList<string> imageFilePaths, CancellationToken cancellationToken)
        => Task.FromException<ReportResult>(new InvalidOperationException(AvailabilityMessage));
}
