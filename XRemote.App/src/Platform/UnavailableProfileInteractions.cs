/*
 * Defines records for credential prompts and deletions, plus a shared implementation of file
 * picking, confirmation and credential prompting for platforms without these features. Every
 * member answers at once with a negative result: a null selection, false, or a Failed or
 * unsuccessful result with a message.
 */
namespace XRemote.App.Platform;

public sealed record PlatformCredentialPromptRequest(
    Guid ProfileId,
    PlatformCredentialKind Kind,
    string DisplayName,
    string? Host = null,
    string? UserNameHint = null,
    string? Reason = null);

public sealed record PlatformCredentialPromptResult(
    PlatformCredentialPromptStatus Status,
    string Message,
    string? UserNameHint = null,
    string? CredentialReference = null)
{
    /// <summary>
    /// True only for the Saved status; every other status counts as not saved.
    /// </summary>
    public bool IsSaved => Status == PlatformCredentialPromptStatus.Saved;
}

public sealed record PlatformCredentialDeleteResult(bool Succeeded, string Message)
{
    /// <summary>
    /// One shared successful result, with Succeeded true and a fixed message.
    /// </summary>
    public static PlatformCredentialDeleteResult Success { get; } = new(true, "자격 증명을 삭제했습니다.");
}

public sealed class UnavailableProfileInteractions : IProfileFilePicker, IUserConfirmation, IPlatformCredentialPrompt
{
    public static UnavailableProfileInteractions Instance { get; } = new();
    public bool IsSupported => false;
    public Task<RdpFileSelection?> OpenRdpFileAsync(CancellationToken cancellationToken) => Task.FromResult<RdpFileSelection?>(null);
    /// <summary>
    /// SaveDiagnosticReportAsync is not implemented here, so the interface's default body applies
    /// and also returns false.
    /// </summary>
    public Task<bool> SaveRdpFileAsync(string suggestedFileName, string content, CancellationToken cancellationToken) => Task.FromResult(false);
    public Task<bool> ConfirmAsync(string title, string message, string confirmButtonText, CancellationToken cancellationToken) => Task.FromResult(false);
    /// <summary>
    /// Reports Failed with a message only; the user name hint and credential reference stay null by
    /// default.
    /// </summary>
    public Task<PlatformCredentialPromptResult> RequestAsync(PlatformCredentialPromptRequest request, CancellationToken cancellationToken)
        => Task.FromResult(new PlatformCredentialPromptResult(PlatformCredentialPromptStatus.Failed, "이 플랫폼에서는 보안 자격 증명 입력을 지원하지 않습니다."));
    public Task<PlatformCredentialDeleteResult> DeleteReferenceAsync(string credentialReference, CancellationToken cancellationToken)
        => Task.FromResult(new PlatformCredentialDeleteResult(false, "이 플랫폼에서는 자격 증명 정리를 지원하지 않습니다."));
    /// <summary>
    /// Always reports that no saved host credential exists, whatever host is passed.
    /// </summary>
    public Task<bool> HasWindowsSavedHostCredentialAsync(string host, CancellationToken cancellationToken) => Task.FromResult(false);
    public Task<PlatformCredentialDeleteResult> DeleteWindowsSavedHostCredentialAsync(string host, CancellationToken cancellationToken)
        => Task.FromResult(new PlatformCredentialDeleteResult(false, "이 플랫폼에서는 Windows 자격 증명 정리를 지원하지 않습니다."));
}
