/*
 * Reads an RDP file stream into a string and throws RdpFileTooLargeException past 1,048,576
 * characters. A seekable stream is also rejected early when its length exceeds that number.
 */
using System.Buffers;
using System.Text;

namespace XRemote.App.Platform;

public sealed class RdpFileTooLargeException : IOException
{
    public RdpFileTooLargeException() : base("RDP file exceeds the allowed size.") { }
}

public static class RdpFileContentReader
{
    private const int MaximumContentLengthCharacters = 1048576;

    public static async Task<string> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (stream.CanSeek && stream.Length > MaximumContentLengthCharacters)
            throw new RdpFileTooLargeException();

        // leaveOpen keeps the stream open, so the caller still owns and disposes it.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 4096, leaveOpen: true);
        // The pooled buffer is cleared when returned, so file text does not linger in the shared
        // pool.
        var buffer = ArrayPool<char>.Shared.Rent(8192);
        try
        {
            var result = new StringBuilder(Math.Min(MaximumContentLengthCharacters, 8192));
            while (result.Length <= MaximumContentLengthCharacters)
            {
                // At most one character past the cap is requested. With 1,048,576 characters held,
                // remaining is 1, so one more character ends the loop and throws. End of stream at
                // that point returns the text instead.
                var remaining = MaximumContentLengthCharacters + 1 - result.Length;
                var read = await reader.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, remaining)), cancellationToken);
                if (read == 0) return result.ToString();
                result.Append(buffer, 0, read);
            }
            throw new RdpFileTooLargeException();
        }
        finally { ArrayPool<char>.Shared.Return(buffer, clearArray: true); }
    }
}
