/*
 * Async store for connection profiles keyed by Guid; every call returns a Result and accepts a
 * cancellation token.
 */
namespace XRemote.Abstractions;

public interface IProfileStore
{
    Task<Result<IReadOnlyList<ConnectionProfile>>> ListAsync(
        CancellationToken cancellationToken = default);

    Task<Result<ConnectionProfile>> GetAsync(
        Guid profileId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Save and Delete take the update time the caller last saw; null, the default, supplies none.
    /// </summary>
    Task<Result<ConnectionProfile>> SaveAsync(
        ConnectionProfile profile,
        DateTimeOffset? expectedUpdatedAtUtc = null,
        CancellationToken cancellationToken = default);

    Task<Result<bool>> DeleteAsync(
        Guid profileId,
        DateTimeOffset? expectedUpdatedAtUtc = null,
        CancellationToken cancellationToken = default);
}
