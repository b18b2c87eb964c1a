namespace XRemote.Windows.Credentials;

public enum CredentialPromptStatus
{
    Accepted,
    Cancelled,
    AccessDenied,
    InvalidData,
    NativeFailure,
    VaultFailure
}

/// <summary>
/// Receives the password as a span so it need not be copied into a string.
/// </summary>
public delegate void PasswordSpanAction(ReadOnlySpan<char> password);

/// <summary>
/// Prompting and storing are one step, so an accepted prompt that fails to store reports
/// VaultFailure.
/// </summary>
public interface IWindowsCredentialPrompt
{
    CredentialPromptResult PromptAndStore(CredentialPromptRequest request);
}

/// <summary>
/// Prompt returns an error code while Pack and Unpack return a bool and report through
/// GetLastError; the output buffer must be released with Free. Pack writes into the caller's buffer,
/// or only reports the size it needs.
/// </summary>
internal interface ICredentialPromptNativeApi
{
    bool Pack(uint flags, string userName, string password, nint packedCredentials, ref uint packedSize);
    int Prompt(ref NativeCredUiInfo info, uint authenticationError, ref uint authenticationPackage, nint inputBuffer, uint inputSize, out nint outputBuffer, out uint outputSize, ref bool save, uint flags);
    bool Unpack(uint flags, nint authenticationBuffer, uint authenticationBufferSize, nint userName, ref uint userNameLength, nint domain, ref uint domainLength, nint password, ref uint passwordLength);
    void Free(nint buffer);
    int GetLastError();
}
