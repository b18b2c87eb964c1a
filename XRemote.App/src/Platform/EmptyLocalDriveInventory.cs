/*
 * Supplies a local drive list that is always empty, through one shared instance that needs no
 * state.
 */
namespace XRemote.App.Platform;

public sealed class EmptyLocalDriveInventory : ILocalDriveInventory
{
    public static EmptyLocalDriveInventory Instance { get; } = new();
    public Task<IReadOnlyList<LocalDriveDescriptor>> ListAsync(CancellationToken cancellationToken)
        => Task.FromResult<IReadOnlyList<LocalDriveDescriptor>>(Array.Empty<LocalDriveDescriptor>());
}
