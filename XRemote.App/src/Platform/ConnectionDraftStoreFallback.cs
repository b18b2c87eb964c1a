using XRemote.Abstractions;

namespace XRemote.App.Platform;

/// <summary>
/// Draft store that persists nothing: loads return no draft and saves report success.
/// </summary>
internal sealed class ConnectionDraftStoreFallback : IConnectionDraftStore
{
    /// <summary>
    /// Stateless, so a single shared instance serves every caller.
    /// </summary>
    public static ConnectionDraftStoreFallback Instance { get; } = new();

    /// <summary>
    /// A successful null means "no saved draft" rather than a failure, so callers start with an
    /// empty form.
    /// </summary>
    public Task<Result<ConnectionDraft?>> LoadAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Result<ConnectionDraft?>.Success(null));
    }

    /// <summary>
    /// Reports success even though nothing is stored, so callers never see a save error.
    /// </summary>
    public Task<Result<bool>> SaveAsync(ConnectionDraft draft, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Result<bool>.Success(true));
    }
}
