using System.Runtime.InteropServices;

namespace XRemote.Windows.Credentials;

/// <summary>
/// A user name with its secret, as read from the vault; disposing it disposes the secret.
/// </summary>
public sealed class TransientCredential(string userName, ITransientSecret secret) : IDisposable
{
    public string UserName { get; } = userName;

    public ITransientSecret Secret { get; } = secret;

    public void Dispose() => Secret.Dispose();
}

/// <summary>
/// Win32 CREDENTIALW, in native field order.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NativeCredential
{
    public uint Flags;
    public uint Type;
    public nint TargetName;
    public nint Comment;
    public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
    public uint CredentialBlobSize;
    public nint CredentialBlob;
    public uint Persist;
    public uint AttributeCount;
    public nint Attributes;
    public nint TargetAlias;
    public nint UserName;
}

/// <summary>
/// Win32 CREDUI_INFOW, in native field order.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct NativeCredUiInfo
{
    public int Size;
    public nint ParentWindow;
    public string? MessageText;
    public string? CaptionText;
    public nint Banner;
}

/// <summary>
/// What the Windows credential dialog asks for and where the accepted credential is stored.
/// </summary>
public sealed record CredentialPromptRequest(
    CredentialTarget Target,
    string Caption,
    string Message,
    string? UserNameHint = null,
    nint ParentWindow = 0);

public readonly record struct CredentialPromptResult(
    CredentialPromptStatus Status,
    int NativeError = 0,
    string? UserName = null)
{
    public bool IsSuccess => Status == CredentialPromptStatus.Accepted;
}

/// <summary>
/// A TERMSRV credential made available for one connection, named by its target.
/// </summary>
public sealed record TermsrvCredentialLease(string TargetName);
