/*
 * Stores a user name and secret under an opaque reference, hands the secret back, and deletes it,
 * all asynchronously and cancellably.
 */
namespace XRemote.Windows;

public interface IWindowsCredentialReference
{
    string OpaqueId { get; }
}

public interface IWindowsCredentialVault
{
    ValueTask StoreAsync(IWindowsCredentialReference reference, ReadOnlyMemory<char> userName, ITransientSecret secret, CancellationToken cancellationToken);
    /// <summary>
    /// The returned secret is IDisposable.
    /// </summary>
    ValueTask<ITransientSecret> AcquireAsync(IWindowsCredentialReference reference, CancellationToken cancellationToken);
    ValueTask DeleteAsync(IWindowsCredentialReference reference, CancellationToken cancellationToken);
}
