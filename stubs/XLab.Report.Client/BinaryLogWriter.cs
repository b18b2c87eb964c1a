// Stand-in for the maker's report client library (XLab.Report.Client), which no registry serves.
// Written from its callers in XRemote.App (Reporting/XRemoteReportingRuntime.cs): only the members
// they use.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace XLab.Report.Client;

public enum BinaryLogLevel : byte
{
    Information = 2,
    Warning = 3,
}

/// <summary>
/// Appends log records to an .xlogb file. The file starts with the magic "XLOGB1"; each record is
/// one frame: a 4-byte little-endian length, then the record deflated at the given level. A record
/// holds the UTC time (ticks), level, event id, category, message and properties (key, then a
/// null flag and value). Frames stand alone, so a file cut short keeps every flushed record.
/// </summary>
public sealed class BinaryLogWriter : IDisposable
{
    private static readonly byte[] Magic = "XLOGB1"u8.ToArray();
    private readonly FileStream file;
    private readonly CompressionLevel compressionLevel;

    public BinaryLogWriter(string path, CompressionLevel compressionLevel)
    {
        this.compressionLevel = compressionLevel;
        file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Delete);
        if (file.Length == 0)
            file.Write(Magic);
    }

    public void Write(BinaryLogLevel level, int eventId, string category, string message,
        IReadOnlyDictionary<string, string?>? properties = null)
    {
        using var record = new MemoryStream();
        using (var writer = new BinaryWriter(record, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(DateTime.UtcNow.Ticks);
            writer.Write((byte)level);
            writer.Write(eventId);
            writer.Write(category);
            writer.Write(message);
            writer.Write(properties?.Count ?? 0);
            foreach (var property in properties ?? new Dictionary<string, string?>())
            {
                writer.Write(property.Key);
                writer.Write(property.Value is not null);
                if (property.Value is not null)
                    writer.Write(property.Value);
            }
        }

        using var frame = new MemoryStream();
        using (var deflate = new DeflateStream(frame, compressionLevel, leaveOpen: true))
            deflate.Write(record.GetBuffer(), 0, (int)record.Length);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, (int)frame.Length);
        file.Write(length);
        file.Write(frame.GetBuffer(), 0, (int)frame.Length);
    }

    public void Flush() => file.Flush(flushToDisk: false);

    public void Dispose() => file.Dispose();
}
