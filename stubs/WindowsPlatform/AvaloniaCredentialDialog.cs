// Stand-in for the Windows credential dialog (credui CredUIPromptForWindowsCredentialsW and
// CredPack/CredUnPackAuthenticationBufferW) where Windows is absent: a plain Avalonia dialog that
// asks for a user name and password, opened with the user name of its packed input buffer. A
// credential is packed into one native buffer (user name length and characters, then password
// length and characters) that Unpack reads back as credui does.
// Written from ICredentialPromptNativeApi and its caller CredUiCredentialPrompt.
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using XRemote.Windows.Credentials;

namespace XRemote.WindowsPlatform;

public sealed class AvaloniaCredentialDialog : ICredentialPromptNativeApi
{
    private const int ErrorCancelled = 1223;
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorInvalidParameter = 87;
    [ThreadStatic] private static int _lastError;

    unsafe bool ICredentialPromptNativeApi.Pack(uint flags, string userName, string password, nint packedCredentials, ref uint packedSize)
    {
        var needed = PackedSize(userName, password);
        var fits = packedCredentials != 0 && packedSize >= needed;
        packedSize = needed;
        if (!fits) return Fail(ErrorInsufficientBuffer);
        Write((byte*)packedCredentials, userName, password);
        return true;
    }

    /// <summary>Blocks the calling thread, which must not be the UI thread, until the dialog closes.</summary>
    unsafe int ICredentialPromptNativeApi.Prompt(ref NativeCredUiInfo info, uint authenticationError, ref uint authenticationPackage, nint inputBuffer, uint inputSize, out nint outputBuffer, out uint outputSize, ref bool save, uint flags)
    {
        var caption = info.CaptionText ?? "Windows 보안";
        var message = info.MessageText ?? string.Empty;
        var hint = inputBuffer == 0 || inputSize < 2 * sizeof(int) ? string.Empty : new string(new ReadOnlySpan<char>((byte*)inputBuffer + sizeof(int), *(int*)inputBuffer));
        var answer = Dispatcher.UIThread.InvokeAsync(() => AskAsync(caption, message, hint)).GetAwaiter().GetResult();
        outputBuffer = 0;
        outputSize = 0;
        if (answer is null) return ErrorCancelled;
        var (userName, password) = answer.Value;
        outputSize = PackedSize(userName, password);
        var packed = (byte*)NativeMemory.AllocZeroed(outputSize);
        Write(packed, userName, password);
        outputBuffer = (nint)packed;
        return 0;
    }

    private static uint PackedSize(string userName, string password) => (uint)(2 * sizeof(int) + (userName.Length + password.Length) * sizeof(char));

    private static unsafe void Write(byte* packed, string userName, string password)
    {
        *(int*)packed = userName.Length;
        userName.AsSpan().CopyTo(new Span<char>(packed + sizeof(int), userName.Length));
        var second = packed + sizeof(int) + userName.Length * sizeof(char);
        *(int*)second = password.Length;
        password.AsSpan().CopyTo(new Span<char>(second + sizeof(int), password.Length));
    }

    unsafe bool ICredentialPromptNativeApi.Unpack(uint flags, nint authenticationBuffer, uint authenticationBufferSize, nint userName, ref uint userNameLength, nint domain, ref uint domainLength, nint password, ref uint passwordLength)
    {
        if (authenticationBuffer == 0 || authenticationBufferSize < 2 * sizeof(int)) return Fail(ErrorInvalidParameter);
        var packed = (byte*)authenticationBuffer;
        var userChars = new ReadOnlySpan<char>(packed + sizeof(int), *(int*)packed);
        var second = packed + sizeof(int) + userChars.Length * sizeof(char);
        var passwordChars = new ReadOnlySpan<char>(second + sizeof(int), *(int*)second);
        var fits = userName != 0 && password != 0 && domain != 0 && userNameLength > userChars.Length &&
                   passwordLength > passwordChars.Length && domainLength >= 1;
        var neededUser = userNameLength = (uint)userChars.Length + 1;
        var neededPassword = passwordLength = (uint)passwordChars.Length + 1;
        domainLength = 1;
        if (!fits) return Fail(ErrorInsufficientBuffer);
        userChars.CopyTo(new Span<char>((void*)userName, (int)neededUser));
        ((char*)userName)[userChars.Length] = '\0';
        passwordChars.CopyTo(new Span<char>((void*)password, (int)neededPassword));
        ((char*)password)[passwordChars.Length] = '\0';
        *(char*)domain = '\0';
        return true;
    }

    unsafe void ICredentialPromptNativeApi.Free(nint buffer)
    {
        if (buffer == 0) return;
        var packed = (byte*)buffer;
        var second = packed + sizeof(int) + *(int*)packed * sizeof(char);
        CryptographicOperations.ZeroMemory(new Span<byte>(packed, (int)(second + sizeof(int) - packed) + *(int*)second * sizeof(char)));
        NativeMemory.Free(packed);
    }

    int ICredentialPromptNativeApi.GetLastError() => _lastError;

    private static bool Fail(int error)
    {
        _lastError = error;
        return false;
    }

    private static async Task<(string UserName, string Password)?> AskAsync(string caption, string message, string hint)
    {
        var userName = new TextBox { PlaceholderText = "사용자 이름", Text = hint };
        var password = new TextBox { PlaceholderText = "암호", PasswordChar = '●' };
        var ok = new Button { Content = "확인", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "취소", IsCancel = true, MinWidth = 80 };
        var dialog = new Window
        {
            Title = caption,
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new(16),
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    userName,
                    password,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } },
                },
            },
        };
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(userName.Text)) dialog.Close(true); };
        cancel.Click += (_, _) => dialog.Close(false);
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var accepted = owner is not null && await dialog.ShowDialog<bool>(owner);
        return accepted ? (userName.Text!.Trim(), password.Text ?? string.Empty) : null;
    }
}
