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
/// Prompt returns an error code while Unpack returns a bool and reports through GetLastError; the
/// output buffer must be released with Free.
/// </summary>
internal interface ICredentialPromptNativeApi
{
    int Prompt(ref NativeCredUiInfo info, uint authenticationError, ref uint authenticationPackage, nint inputBuffer, uint inputSize, out nint outputBuffer, out uint outputSize, ref bool save, uint flags);
    bool Unpack(uint flags, nint authenticationBuffer, uint authenticationBufferSize, nint userName, ref uint userNameLength, nint domain, ref uint domainLength, nint password, ref uint passwordLength);
    void Free(nint buffer);
    int GetLastError();
}
