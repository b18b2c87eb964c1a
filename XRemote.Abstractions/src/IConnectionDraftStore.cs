/*
 * Persists a single connection draft; a load can succeed yet carry no draft, since its value is
 * nullable.
 */
namespace XRemote.Abstractions;

public interface IConnectionDraftStore
{
    Task<Result<ConnectionDraft?>> LoadAsync(
        CancellationToken cancellationToken = default);

    Task<Result<bool>> SaveAsync(
        ConnectionDraft draft,
        CancellationToken cancellationToken = default);
}
