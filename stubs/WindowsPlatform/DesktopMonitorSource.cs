// Stand-in for Windows' display enumeration (user32 EnumDisplayMonitors with GetMonitorInfoW)
// where Windows is absent: the monitors the desktop reports through Avalonia's Screens, in the
// order it reports them, with the primary one marked. Written from IWindowsMonitorSource and its
// caller WindowsMonitorEnumerator.
using System.ComponentModel;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using XRemote.Windows.Displays;

namespace XRemote.WindowsPlatform;

public sealed class DesktopMonitorSource : IWindowsMonitorSource
{
    public IReadOnlyList<WindowsMonitorSnapshot> Enumerate() => Dispatcher.UIThread.Invoke(() =>
    {
        var window = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        var screens = window?.Screens.All ?? throw new Win32Exception("데스크톱이 알려 준 모니터가 없습니다.");
        return screens.Select((screen, index) => new WindowsMonitorSnapshot(index, screen.Bounds.X, screen.Bounds.Y,
            screen.Bounds.Right, screen.Bounds.Bottom, screen.IsPrimary, screen.DisplayName ?? $@"\\.\DISPLAY{index + 1}")).ToArray();
    });
}
