namespace XRemote.Windows;

/// <summary>
/// Borrows a transient secret without turning it into a .NET string.
/// </summary>
/// <param name="utf16Bytes">UTF-16 bytes; do not retain or widen the buffer.</param>
public delegate void SecretBytesConsumer(ReadOnlySpan<byte> utf16Bytes);

/// <summary>
/// Length is reported without exposing the content; bytes are only reachable inside UseBytes, and
/// disposal should end access.
/// </summary>
public interface ITransientSecret : IDisposable
{
    int Length { get; }
    void UseBytes(SecretBytesConsumer consumer);
}
