/*
 * Converts a connection profile to a versioned JSON envelope for moving between platforms, and
 * parses such an envelope back. Both directions clear host and gateway credential references, and
 * both drop the recent-connection record when the session is in public mode. Export validates the
 * profile and the preserved RDP entries, builds a compatibility report and then serializes. Import
 * checks size, format tag, version and entry limits, strips the same fields, revalidates and
 * rebuilds the report for the importing platform. Both directions share one serializer
 * configuration and one length cap.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using XRemote.Abstractions;

namespace XRemote.Core;

public sealed record ProfileCompatibilityItem(string SettingPath, CompatibilityDisposition Disposition, string Message);

/// <summary>Target-specific result of a portable profile transformation.</summary>
public sealed record ProfileCompatibilityReport(ProfilePlatform TargetPlatform, IReadOnlyList<ProfileCompatibilityItem> Items)
{
    public const string SyncPolicy = "xRemote does not synchronize profiles or credentials through a cloud service.";
}
public sealed record PortableProfile(ConnectionProfile Profile, IReadOnlyList<RdpFileEntry> UnknownRdpEntries, ProfileCompatibilityReport Report);
public static class PortableProfileCodec
{
    private const string Format = "xremote-portable-profile";
    /// <summary>
    /// Both directions compare against string Length, so the cap is 1,048,576 UTF-16 characters,
    /// not bytes.
    /// </summary>
    private const int Version = 1, MaximumLength = 1024 * 1024;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; WhenWritingNull
    /// leaves the cleared credential references out of the output entirely.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    /// <summary>
    /// The static constructor runs before either public method, so enums are always written and
    /// read as camel-case names rather than numbers.
    /// </summary>
    static PortableProfileCodec() => Json.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
    /// <summary>
    /// Redaction builds new records with with-expressions, so the caller's profile object is not
    /// changed.
    /// </summary>
    public static Result<string> Export(ConnectionProfile profile, IReadOnlyList<RdpFileEntry> unknownRdpEntries, ProfilePlatform target)
    {
        ArgumentNullException.ThrowIfNull(profile);
        Result<ConnectionProfile> validated = ProfileValidator.Validate(profile);
        if (!validated.IsSuccess) return Result<string>.Fail(validated.Failure!.Value, validated.Message);
        // A null list is treated as empty, so a profile with no preserved RDP entries still
        // exports.
        IReadOnlyList<RdpFileEntry> unknown = unknownRdpEntries ?? [];
        if (!ValidUnknown(unknown)) return Result<string>.Fail(FailureKind.InvalidInput, "보존 RDP 설정이 안전한 이동 형식 범위를 벗어났습니다.");
        // The flags are read from the original profile, before the references are cleared, so the
        // report records what is about to be removed.
        var items = Report(profile, target, profile.CredentialReference is not null, profile.Options.Gateway?.CredentialReference is not null);
        var redacted = profile with { CredentialReference = null, RecentConnection = profile.Options.Session.PublicMode ? null : profile.RecentConnection, Options = profile.Options with { Gateway = profile.Options.Gateway is null ? null : profile.Options.Gateway with { CredentialReference = null } } };
        string text = JsonSerializer.Serialize(new Envelope { Format = Format, Version = Version, Profile = redacted, UnknownRdpEntries = [.. unknown], Compatibility = new(target, items) }, Json);
        // Size is checked after serialization because indentation and preserved entries both add
        // to the text.
        return text.Length > MaximumLength ? Result<string>.Fail(FailureKind.InvalidInput, "이동 프로필이 허용 크기를 초과했습니다.") : Result<string>.Success(text);
    }
    public static Result<PortableProfile> Import(string content, ProfilePlatform target)
    {
        // Empty, whitespace-only or oversized input is refused before any parsing happens.
        if (string.IsNullOrWhiteSpace(content) || content.Length > MaximumLength) return Result<PortableProfile>.Fail(FailureKind.InvalidInput, "이동 프로필이 없거나 허용 크기를 초과했습니다.");
        try
        {
            Envelope? envelope = JsonSerializer.Deserialize<Envelope>(content, Json);
            // Compatibility items are capped at 32. Preserved RDP entries are checked against the
            // same limits as on export. Options and their session are read below before validation.
            if (envelope is null || envelope.Format != Format || envelope.Version != Version || envelope.Profile?.Options?.Session is null || envelope.Compatibility?.Items is null || envelope.Compatibility.Items.Count > 32 || !ValidUnknown(envelope.UnknownRdpEntries)) return Invalid();
            // Re-entry is flagged if the file still carries a host reference or if its report
            // already recorded the removal. This lets the notice survive a round trip after Export
            // has cleared the field.
            bool expectedHost = envelope.Profile.CredentialReference is not null || envelope.Compatibility.Items.Any(item => item.SettingPath == "CredentialReference" && item.Disposition == CompatibilityDisposition.CredentialReentryRequired);
            bool expectedGateway = envelope.Profile.Options.Gateway?.CredentialReference is not null || envelope.Compatibility.Items.Any(item => item.SettingPath == "Options.Gateway.CredentialReference" && item.Disposition == CompatibilityDisposition.CredentialReentryRequired);
            // Stripping is repeated because an incoming file can hold references or
            // recent-connection data whatever produced it.
            var stripped = envelope.Profile with { CredentialReference = null, RecentConnection = envelope.Profile.Options.Session.PublicMode ? null : envelope.Profile.RecentConnection, Options = envelope.Profile.Options with { Gateway = envelope.Profile.Options.Gateway is null ? null : envelope.Profile.Options.Gateway with { CredentialReference = null } } };
            if (!ProfileValidator.Validate(stripped).IsSuccess) return Invalid();
            // The report is rebuilt for the local target from the stripped profile, so the file's
            // own items and target only feed the two credential flags.
            return Result<PortableProfile>.Success(new(stripped, envelope.UnknownRdpEntries, new(target, Report(stripped, target, expectedHost, expectedGateway))));
        }
        catch (JsonException) { return Invalid(); }
    }
    /// <summary>
    /// Always starts with three items: profile, no sync, and runtime capability, with one message
    /// for Android and another for any other target. Up to three more are added after these. For
    /// example, a public-mode profile that had both references yields six items.
    /// </summary>
    private static List<ProfileCompatibilityItem> Report(ConnectionProfile profile, ProfilePlatform target, bool hostCredential, bool gatewayCredential)
    {
        var items = new List<ProfileCompatibilityItem>
        {
            new("Profile", CompatibilityDisposition.Compatible, "공용 프로필 스키마 v1과 호환됩니다."),
            new("Synchronization", CompatibilityDisposition.NoSync, ProfileCompatibilityReport.SyncPolicy),
            new("Options", CompatibilityDisposition.RuntimeCapabilityRequired, target == ProfilePlatform.Android
                ? "Android FreeRDP capability에 따라 일부 설정은 연결 전에 명시적으로 거절될 수 있습니다."
                : "Windows ActiveX 세대와 서버 정책에 따라 일부 설정은 연결 전에 명시적으로 거절될 수 있습니다.")
        };
        if (hostCredential) items.Add(new("CredentialReference", CompatibilityDisposition.CredentialReentryRequired, "호스트 자격 증명 참조를 제거했습니다. 대상 플랫폼에서 다시 입력하세요."));
        if (gatewayCredential) items.Add(new("Options.Gateway.CredentialReference", CompatibilityDisposition.CredentialReentryRequired, "Gateway 자격 증명 참조를 제거했습니다. 대상 플랫폼에서 다시 입력하세요."));
        if (profile.Options.Session.PublicMode) items.Add(new("RecentConnection", CompatibilityDisposition.SecurityStripped, "공용 모드는 최근 연결 기록을 이동하지 않습니다."));
        return items;
    }
    /// <summary>
    /// This allows at most 256 entries. Each key must be 1 to 256 non-control characters. Each type
    /// must be 's', 'i' or 'b'. Each value must be at most 8192 characters with no NUL, CR or LF.
    /// Sensitive property keys are rejected, and so are missing entries, keys and values.
    /// </summary>
    private static bool ValidUnknown(IReadOnlyList<RdpFileEntry> entries) =>
        entries is not null && entries.Count <= 256 && entries.All(entry => entry is { Key: not null, Value: not null } && entry.Key.Length is > 0 and <= 256 && entry.Key.All(character => !char.IsControl(character)) && entry.Type is 's' or 'i' or 'b' && entry.Value.Length <= 8 * 1024 && entry.Value.All(character => character is not ('\0' or '\n' or '\r')) && !RdpFileCodec.IsSensitivePropertyKey(entry.Key));
    /// <summary>
    /// Failures after parsing begins report DataCorrupt, while Export and the pre-parse size check
    /// report InvalidInput.
    /// </summary>
    private static Result<PortableProfile> Invalid() => Result<PortableProfile>.Fail(FailureKind.DataCorrupt, "이동 프로필 형식 또는 설정이 올바르지 않습니다.");


    /// <summary>
    /// A missing required member makes deserialization throw. UnknownRdpEntries defaults to empty
    /// when omitted, but an explicit null still reaches ValidUnknown and is rejected there.
    /// </summary>
    private sealed record Envelope
    {
        public required string Format { get; init; }
        public required int Version { get; init; }
        public required ConnectionProfile Profile { get; init; }
        public IReadOnlyList<RdpFileEntry> UnknownRdpEntries { get; init; } = [];
        public required ProfileCompatibilityReport Compatibility { get; init; }
    }
}
