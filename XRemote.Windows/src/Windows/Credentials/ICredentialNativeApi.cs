/*
 * Credential kinds, vault outcomes, and a seam over native credential calls that return bool, with
 * GetLastError for the error code.
 */
namespace XRemote.Windows.Credentials;

public enum CredentialKind
{
    Host,
    Gateway
}

public enum CredentialVaultStatus
{
    Success,
    NotFound,
    AccessDenied,
    InvalidData,
    NativeFailure
}

internal interface ICredentialNativeApi
{
    bool Write(ref NativeCredential credential, uint flags);
    /// <summary>
    /// Read hands back a raw native pointer, and Free takes such a buffer.
    /// </summary>
    bool Read(string target, uint type, uint flags, out nint credential);
    bool Delete(string target, uint type, uint flags);
    void Free(nint buffer);
    int GetLastError();
}
