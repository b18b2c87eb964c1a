using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace XRemote.Windows.Credentials;

/// <summary>
/// A secret copied into unmanaged memory as UTF-16 bytes; disposing zeroes and frees it.
/// </summary>
public sealed unsafe class TransientSecretBuffer : ITransientSecret
{
    private nint _buffer;

    private TransientSecretBuffer(ReadOnlySpan<byte> utf16Bytes)
    {
        Length = utf16Bytes.Length;
        _buffer = (nint)NativeMemory.Alloc((nuint)Math.Max(1, Length));
        utf16Bytes.CopyTo(new Span<byte>((void*)_buffer, Length));
    }

    public int Length { get; }

    public static TransientSecretBuffer Copy(ReadOnlySpan<byte> utf16Bytes) => new(utf16Bytes);

    public static TransientSecretBuffer Copy(ReadOnlySpan<char> characters) => new(MemoryMarshal.AsBytes(characters));

    public void UseBytes(SecretBytesConsumer consumer)
    {
        var buffer = Volatile.Read(ref _buffer);
        ObjectDisposedException.ThrowIf(buffer == 0, this);
        consumer(new ReadOnlySpan<byte>((void*)buffer, Length));
    }

    public void Dispose()
    {
        var buffer = Interlocked.Exchange(ref _buffer, 0);
        if (buffer == 0) return;
        CryptographicOperations.ZeroMemory(new Span<byte>((void*)buffer, Length));
        NativeMemory.Free((void*)buffer);
    }
}
