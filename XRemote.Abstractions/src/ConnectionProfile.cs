/*
 * Describes one saved connection as an immutable record: its required identity, endpoint and
 * update time, an optional user hint and non-secret credential reference, grouped options, a
 * schema version, and an optional record of the latest connection attempt.
 */
namespace XRemote.Abstractions;

public sealed record ConnectionProfile
{
    public const int CurrentSchemaVersion = 1;
    public required Guid ProfileId { get; init; }
    public required string DisplayName { get; init; }
    public required RdpEndpoint Endpoint { get; init; }
    public string? UserNameHint { get; init; }
    /// <summary>Non-secret credential reference.</summary>
    public string? CredentialReference { get; init; }
    public bool WindowsManagesHostCredential { get; init; }
    public ConnectionOptions Options { get; init; } = new();
    /// <summary>
    /// Defaults to CurrentSchemaVersion, which is 1, when an initializer leaves it unset.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required DateTimeOffset UpdatedAtUtc { get; init; }
    public ConnectionHistory? RecentConnection { get; init; }
}

public sealed record ConnectionHistory
{
    public required DateTimeOffset AttemptedAtUtc { get; init; }
    public required ConnectionAttemptOutcome Outcome { get; init; }
    /// <summary>
    /// Nullable, unlike AttemptedAtUtc, so an attempt record can exist without a recorded success.
    /// </summary>
    public DateTimeOffset? LastSucceededAtUtc { get; init; }
}
