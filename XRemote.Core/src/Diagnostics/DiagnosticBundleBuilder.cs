/*
 * Collects diagnostic records into a size-limited JSON bundle. Add, or AddException, which routes
 * through Add, turns each record into an anonymous object when it is added. Category and event
 * names are replaced unless allowlisted, and field values are redacted or cleaned by sensitivity
 * and name. Build then serializes the stored list to UTF-8. If the result is too large, Build
 * drops records from the end, so calls to it change the builder's state.
 */
using System.Text.Json;

namespace XRemote.Core.Diagnostics;

public enum DiagnosticSensitivity
{
    Public,
    Identifier,
    Secret,
    Payload,
    NativeDiagnostic
}

public sealed record DiagnosticField(string Name, object? Value, DiagnosticSensitivity Sensitivity = DiagnosticSensitivity.Public);
public sealed record DiagnosticRecord(DateTimeOffset TimestampUtc, string Category, string EventName, IReadOnlyList<DiagnosticField> Fields);

public sealed class DiagnosticBundleBuilder
{
    /// <summary>
    /// Holds sanitized anonymous objects, never the caller's records. Build removes entries from
    /// this list, so a truncation stays in place for later Build calls.
    /// </summary>
    private readonly List<object> _records = [];
    /// <summary>
    /// Matching is ordinal, so "Session" is not found and becomes "other". Names such as "password"
    /// may stay as keys because their values are still redacted by SafeValue.
    /// </summary>
    private static readonly HashSet<string> AllowedNames = new(StringComparer.Ordinal)
    {
        "session","platform","storage","profile","rdp","COM","FreeRDP","test","exception","failed","connected",
        "disconnected","warning","entry","audit","type","classification","attempt","state","failureKind","feature",
        "supported","credentialReference","password","token","virtualChannelPayload","channelData","hresult","diagnosticCode",
        "count","truncated","durationMs","text"
    };

    public const int MaximumRecords = 512;
    public const int MaximumBundleBytes = 256 * 1024;
    public const int MaximumTextLength = 2048;

    public void Add(DiagnosticRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Once 512 records are stored, later ones are dropped silently and the earliest are kept.
        if (_records.Count >= MaximumRecords) return;
        _records.Add(new
        {
            timestampUtc = record.TimestampUtc,
            category = SafeName(record.Category),
            @event = SafeName(record.EventName),
            fields = BuildFields(record.Fields)
        });
    }

    public void AddException(string category, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Only the exception's type name and a fixed classification are recorded. Its message and
        // stack trace never enter the bundle.
        Add(new DiagnosticRecord(
            DateTimeOffset.UtcNow,
            category,
            "exception",
            [
                new DiagnosticField("type", exception.GetType().FullName ?? nameof(Exception)),
                new DiagnosticField("classification", "local-failure")
            ]));
    }

    public byte[] Build()
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { formatVersion = 1, records = _records });
        // Each pass removes the newest record and serializes everything again. The "truncated"
        // property appears only after at least one record is removed.
        while (bytes.Length > MaximumBundleBytes && _records.Count > 0)
        {
            _records.RemoveAt(_records.Count - 1);
            bytes = JsonSerializer.SerializeToUtf8Bytes(new
            {
                formatVersion = 1,
                truncated = true,
                records = _records
            });
        }
        return bytes;
    }

    private static IReadOnlyDictionary<string, object?> BuildFields(IEnumerable<DiagnosticField> fields)
    {
        var result = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Fields past the first 64 are ignored. Because unknown names all become "other", only the
        // first such field survives, for example "host" and "port" both map to "other".
        foreach (var field in fields.Take(64))
        {
            var name = SafeName(field.Name);
            if (!result.ContainsKey(name)) result[name] = SafeValue(field);
        }
        return result;
    }

    private static object? SafeValue(DiagnosticField field)
    {
        // The check uses the original name, not the mapped key. A Public field named "apiToken" is
        // stored as "other": "[REDACTED]".
        if (field.Sensitivity == DiagnosticSensitivity.Public && IsSensitiveName(field.Name)) return "[REDACTED]";
        return field.Sensitivity switch
        {
            DiagnosticSensitivity.Secret => "[REDACTED]",
            DiagnosticSensitivity.Payload => "[PAYLOAD REDACTED]",
            DiagnosticSensitivity.NativeDiagnostic => "[NATIVE DIAGNOSTIC REDACTED]",
            DiagnosticSensitivity.Identifier => "[IDENTIFIER REDACTED]",
            _ => SafePublic(field.Value)
        };
    }

    /// <summary>
    /// Numbers and booleans pass through unchanged, and enums become their names. Any other type,
    /// such as a Guid or DateTimeOffset, becomes a placeholder, so no arbitrary object graph is
    /// serialized.
    /// </summary>
    private static object? SafePublic(object? value) => value switch
    {
        null or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal => value,
        Enum enumValue => enumValue.ToString(),
        string text => CleanText(text),
        _ => "[UNSUPPORTED VALUE]"
    };

    private static string SafeName(string value)
        => AllowedNames.Contains(value) ? value : "other";

    private static bool IsSensitiveName(string value)
        => value.Contains("password", StringComparison.OrdinalIgnoreCase)
            || value.Contains("secret", StringComparison.OrdinalIgnoreCase)
            || value.Contains("token", StringComparison.OrdinalIgnoreCase)
            || value.Contains("credential", StringComparison.OrdinalIgnoreCase)
            || value.Contains("payload", StringComparison.OrdinalIgnoreCase)
            || value.Contains("channeldata", StringComparison.OrdinalIgnoreCase)
            || value.Contains("hresult", StringComparison.OrdinalIgnoreCase)
            || value.Contains("diagnosticcode", StringComparison.OrdinalIgnoreCase);

    private static string CleanText(string value)
    {
        // The text is cut to 2048 chars first. Then every control character except tab becomes a
        // space, so "a\r\nb" becomes "a  b".
        if (value.Length > MaximumTextLength) value = value[..MaximumTextLength];
        return new string(value.Select(ch => char.IsControl(ch) && ch != '\t' ? ' ' : ch).ToArray());
    }
}
