/*
 * Immutable record of a connection being entered; its strings default to empty, so no field starts
 * null.
 */
namespace XRemote.Abstractions;

public sealed record ConnectionDraft
{
    public const int CurrentSchemaVersion = 1;
    public const int MaxRecentEndpoints = 10;

    /// <summary>
    /// New drafts are stamped with schema 1 unless an initializer sets another value.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string DisplayName { get; init; } = string.Empty;

    public string EndpointInput { get; init; } = string.Empty;

    public string UserNameHint { get; init; } = string.Empty;

    public string Domain { get; init; } = string.Empty;

    public IReadOnlyList<string> RecentEndpoints { get; init; } = Array.Empty<string>();
}
