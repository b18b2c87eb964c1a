/*
 * Converts between xRemote credential references and Windows Credential Manager target names of
 * the form xremote:{profile}:host or xremote:{profile}:gateway, optionally followed by a version
 * Guid. Parsing accepts only text that rebuilds to exactly the same string. The other types carry
 * the outcome of vault operations: a status, a native error code and, for reads, a disposable
 * credential or a lease.
 */
namespace XRemote.Windows.Credentials;

public sealed record CredentialTarget : IWindowsCredentialReference
{
    private readonly Guid _profileId;
    private readonly CredentialKind _kind;
    private readonly Guid? _version;
    private readonly string _value;

    private CredentialTarget(
        Guid profileId,
        CredentialKind kind,
        Guid? version = null)
    {
        // Every target is tied to a real profile, so Guid.Empty is rejected here and also by
        // TryParse.
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException(
                "A non-empty profile identifier is required.",
                nameof(profileId));
        }

        _profileId = profileId;
        _kind = kind;
        _version = version;
        _value = kind == CredentialKind.Host
            ? $"xremote:{profileId:D}:host"
            : $"xremote:{profileId:D}:gateway";

        // A staged candidate gets a fourth colon segment, so its name differs from the permanent
        // one, for example xremote:{profile}:host versus xremote:{profile}:host:{version}.
        if (version is not null)
        {
            _value = $"{_value}:{version.Value:D}";
        }
    }

    public Guid ProfileId => _profileId;

    public CredentialKind Kind => _kind;

    /// <summary>
    /// Null for the permanent Host/Gateway reference; set for a staged candidate.
    /// </summary>
    public Guid? Version => _version;

    /// <summary>Windows Credential Manager TargetName.</summary>
    public string Value => _value;

    string IWindowsCredentialReference.OpaqueId => Value;

    public static CredentialTarget Host(Guid profileId) =>
        new(profileId, CredentialKind.Host);

    public static CredentialTarget Gateway(Guid profileId) =>
        new(profileId, CredentialKind.Gateway);

    /// <summary>
    /// Each call draws a new random version, so repeated staging for the same profile and kind
    /// yields distinct target names.
    /// </summary>
    public static CredentialTarget Staged(
        Guid profileId,
        CredentialKind kind) =>
        new(profileId, kind, version: Guid.NewGuid());

    public static CredentialTarget Parse(string value)
    {
        if (!TryParse(value, out var target))
        {
            throw new FormatException(
                "The credential reference is not a valid xRemote target.");
        }

        // TryParse returned true, so the target was assigned.
        return target!;
    }

    public static bool TryParse(
        string? value,
        out CredentialTarget? target)
    {
        target = null;
        // Empty or blank input, input over 160 characters and input containing control characters
        // are rejected before any splitting.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 160 ||
            value.Any(char.IsControl))
        {
            return false;
        }

        // The produced D-format Guids contain hyphens, not colons.
        var parts = value.Split(':');
        // Three segments form a permanent reference and four form a staged one; the profile must
        // be a non-empty Guid in hyphenated D format.
        if (parts.Length is not 3 and not 4 ||
            !string.Equals(parts[0], "xremote", StringComparison.Ordinal) ||
            !Guid.TryParseExact(parts[1], "D", out var profileId) ||
            profileId == Guid.Empty)
        {
            return false;
        }

        var kind = parts[2] switch
        {
            "host" => CredentialKind.Host,
            "gateway" => CredentialKind.Gateway,
            _ => (CredentialKind?)null
        };

        if (kind is null)
        {
            return false;
        }

        Guid? version = null;
        if (parts.Length == 4)
        {
            if (!Guid.TryParseExact(parts[3], "D", out var parsedVersion) ||
                parsedVersion == Guid.Empty)
            {
                return false;
            }

            version = parsedVersion;
        }

        target = new CredentialTarget(
            profileId,
            kind.Value,
            version);

        // The rebuilt name must match the input ordinally, so spellings the Guid parser tolerates,
        // such as uppercase hex digits, still fail because formatting emits lowercase.
        return string.Equals(
            target.Value,
            value,
            StringComparison.Ordinal);
    }

    public override string ToString() => Value;
}

/// <summary>
/// NativeError defaults to 0 when no native code is given.
/// </summary>
public readonly record struct CredentialVaultResult(
    CredentialVaultStatus Status,
    int NativeError = 0)
{
    public bool IsSuccess => Status == CredentialVaultStatus.Success;
}

/// <summary>
/// The outcome of a credential read. Dispose to release the credential.
/// </summary>
public sealed class CredentialReadResult : IDisposable
{
    internal CredentialReadResult(
        CredentialVaultStatus status,
        TransientCredential? credential,
        int nativeError)
    {
        Status = status;
        Credential = credential;
        NativeError = nativeError;
    }

    public CredentialVaultStatus Status { get; }

    public TransientCredential? Credential { get; }

    public int NativeError { get; }

    public bool IsSuccess => Status == CredentialVaultStatus.Success;

    /// <summary>
    /// Releases the held credential; when no credential was read, this does nothing.
    /// </summary>
    public void Dispose() => Credential?.Dispose();
}

public sealed record TermsrvHandoffResult(
    TermsrvHandoffStatus Status,
    TermsrvCredentialLease? Lease = null)
{
    public bool IsSuccess => Status == TermsrvHandoffStatus.Success;
}
