using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace XRemote.App.Views;

/// <summary>Finds the window that dialogs and pickers belong to: the active window, else the main window.</summary>
internal static class AvaloniaWindows
{
    public static Window Owner()
    {
        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        return desktop?.Windows.FirstOrDefault(window => window.IsActive && window is not SessionNavigationWindow)
            ?? desktop?.MainWindow
            ?? throw new NotSupportedException("대화 상자를 띄울 창이 없습니다.");
    }
}
