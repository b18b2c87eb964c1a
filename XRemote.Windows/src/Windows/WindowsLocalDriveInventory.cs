using XRemote.App.Platform;

namespace XRemote.Windows;

/// <summary>
/// The local drive roots in "C:\" form, as DriveInfo lists them; roots of any other form (no
/// drive letter) are left out.
/// </summary>
public sealed class WindowsLocalDriveInventory : ILocalDriveInventory
{
    private readonly Func<IEnumerable<string>> _roots;

    public WindowsLocalDriveInventory()
        : this(() => DriveInfo.GetDrives().Select(drive => drive.Name))
    {
    }

    internal WindowsLocalDriveInventory(Func<IEnumerable<string>> roots) => _roots = roots;

    public Task<IReadOnlyList<LocalDriveDescriptor>> ListAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<LocalDriveDescriptor>>(() => _roots()
            .Where(root => root.Length == 3 && char.IsAsciiLetter(root[0]) && root[1] == ':' && root[2] == '\\')
            .Select(root => new LocalDriveDescriptor(root))
            .ToArray(), cancellationToken);
}
