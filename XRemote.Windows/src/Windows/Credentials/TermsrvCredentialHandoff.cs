using XRemote.Windows.Hosting;

namespace XRemote.Windows.Credentials;

/// <summary>
/// Hands a stored xRemote credential to Windows as its TERMSRV/host sign-in for this logon
/// session, so the RDP control signs in the way Windows does for a computer whose credential it
/// manages. A TERMSRV entry Windows already keeps is used as it is and never overwritten.
/// </summary>
public sealed class TermsrvCredentialHandoff(CredentialManagerVault vault, string host) : IActiveXCredentialHandoff
{
    public TermsrvHandoffResult HandOff(IWindowsCredentialReference reference)
    {
        if (!CredentialTarget.TryParse(reference.OpaqueId, out var source)) return new(TermsrvHandoffStatus.InvalidReference);
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown) return new(TermsrvHandoffStatus.InvalidTarget);
        var target = CredentialManagerVault.TermsrvTarget(host);
        using (var existing = vault.Read(target, CredentialManagerVault.DomainPasswordType))
        {
            if (existing.IsSuccess) return new(TermsrvHandoffStatus.UsingExistingTarget);
            if (existing.Status != CredentialVaultStatus.NotFound) return new(TermsrvHandoffStatus.NativeFailure);
        }

        using var stored = vault.Read(source!.Value, CredentialManagerVault.GenericType);
        if (!stored.IsSuccess)
        {
            return new(stored.Status == CredentialVaultStatus.NotFound ? TermsrvHandoffStatus.SourceNotFound : TermsrvHandoffStatus.NativeFailure);
        }

        var written = vault.Write(target, CredentialManagerVault.DomainPasswordType, stored.Credential!.UserName, stored.Credential.Secret, CredentialManagerVault.PersistSession);
        return written.IsSuccess ? new(TermsrvHandoffStatus.Success, new TermsrvCredentialLease(target)) : new(TermsrvHandoffStatus.NativeFailure);
    }

    public ValueTask<bool> MakeAvailableAsync(IWindowsCredentialReference reference, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = HandOff(reference);
        return ValueTask.FromResult(result.IsSuccess || result.Status == TermsrvHandoffStatus.UsingExistingTarget);
    }
}
