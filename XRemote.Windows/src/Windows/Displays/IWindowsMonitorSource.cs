/*
 * Returns the current monitors as a read-only list of snapshots.
 */
namespace XRemote.Windows.Displays;

public interface IWindowsMonitorSource
{
    IReadOnlyList<WindowsMonitorSnapshot> Enumerate();
}
