using XRemote.App.Platform;

namespace XRemote.Windows.Credentials;

/// <summary>
/// The App's credential port over the Windows credential dialog and Credential Manager. Each
/// accepted prompt is stored under a new staged target, so the credential a profile still uses is
/// untouched until the profile is saved with the new reference (the commit); the App then deletes
/// the replaced one.
/// </summary>
public sealed class WindowsPlatformCredentialPrompt(CredentialManagerVault vault, IWindowsCredentialPrompt prompt) : IPlatformCredentialPrompt
{
    public bool IsSupported => true;

    public Task<PlatformCredentialPromptResult> RequestAsync(PlatformCredentialPromptRequest request, CancellationToken cancellationToken)
    {
        var target = CredentialTarget.Staged(request.ProfileId,
            request.Kind == PlatformCredentialKind.Host ? CredentialKind.Host : CredentialKind.Gateway);
        var computer = string.IsNullOrWhiteSpace(request.Host) ? request.DisplayName : request.Host;
        var message = request.Reason ?? (request.Kind == PlatformCredentialKind.Host
            ? $"{computer}에 연결할 자격 증명을 입력하십시오."
            : $"RD 게이트웨이 {computer}에 사용할 자격 증명을 입력하십시오.");
        // The dialog is modal and blocks its thread, so it runs off the UI thread.
        return Task.Run(() =>
        {
            var result = prompt.PromptAndStore(new CredentialPromptRequest(target, "원격 데스크톱 연결", message, request.UserNameHint));
            switch (result.Status)
            {
                case CredentialPromptStatus.Accepted:
                    return new PlatformCredentialPromptResult(PlatformCredentialPromptStatus.Saved,
                        "자격 증명을 저장했습니다.", result.UserName, target.Value);
                case CredentialPromptStatus.Cancelled:
                    return new PlatformCredentialPromptResult(PlatformCredentialPromptStatus.Cancelled, "자격 증명 입력을 취소했습니다.");
                case CredentialPromptStatus.VaultFailure or CredentialPromptStatus.AccessDenied:
                    return new PlatformCredentialPromptResult(PlatformCredentialPromptStatus.Failed,
                        $"자격 증명을 Windows 자격 증명 관리자에 저장하지 못했습니다. (오류 {result.NativeError})");
                default:
                    return new PlatformCredentialPromptResult(PlatformCredentialPromptStatus.Failed,
                        $"Windows 보안 창에서 자격 증명을 받지 못했습니다. (오류 {result.NativeError})");
            }
        }, cancellationToken);
    }

    public Task<PlatformCredentialDeleteResult> DeleteReferenceAsync(string credentialReference, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!CredentialTarget.TryParse(credentialReference, out var target))
        {
            return Task.FromResult(new PlatformCredentialDeleteResult(false, "xRemote 자격 증명 참조가 올바르지 않아 삭제하지 못했습니다."));
        }

        return Task.FromResult(vault.Delete(target!.Value, CredentialManagerVault.GenericType).IsSuccess
            ? PlatformCredentialDeleteResult.Success
            : new PlatformCredentialDeleteResult(false, "보안 저장소 항목을 삭제하지 못했습니다. Windows 자격 증명 관리자에서 해당 xRemote 항목을 확인하세요."));
    }

    public Task<bool> HasWindowsSavedHostCredentialAsync(string host, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var saved = vault.Read(CredentialManagerVault.TermsrvTarget(host), CredentialManagerVault.DomainPasswordType);
        return Task.FromResult(saved.IsSuccess);
    }

    public Task<PlatformCredentialDeleteResult> DeleteWindowsSavedHostCredentialAsync(string host, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(vault.Delete(CredentialManagerVault.TermsrvTarget(host), CredentialManagerVault.DomainPasswordType).IsSuccess
            ? PlatformCredentialDeleteResult.Success
            : new PlatformCredentialDeleteResult(false,
                "Windows에 저장된 이 컴퓨터의 자격 증명을 지우지 못했습니다. Windows 자격 증명 관리자에서 TERMSRV 항목을 확인하세요."));
    }
}
