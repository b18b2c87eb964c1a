using XRemote.Abstractions;
using XRemote.App.Platform;

namespace XRemote.Windows.Displays;

/// <summary>
/// The monitors Windows enumerates, as the App's geometry; each keeps its enumeration index as
/// the id that /l shows and the RDP monitor selection uses. An unreadable list is empty.
/// </summary>
public sealed class WindowsMonitorInventory(WindowsMonitorEnumerator enumerator) : IMonitorInventory
{
    public Task<IReadOnlyList<MonitorGeometry>> ListAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<MonitorGeometry>>(() =>
        {
            var listed = enumerator.List();
            return listed.IsSuccess
                ? listed.Value!.Select(m => new MonitorGeometry(m.Id, m.Left, m.Top, m.Right, m.Bottom, m.IsPrimary, m.DeviceName)).ToArray()
                : [];
        }, cancellationToken);
}
