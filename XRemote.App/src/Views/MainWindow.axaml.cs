using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using XRemote.App.ViewModels;

namespace XRemote.App.Views;

/// <summary>
/// 연결 탭을 담는 주 창. 탭마다 자신의 <see cref="ShellView"/>를 유지해 세션 표면이 탭 전환으로 다시 만들어지지 않게 하고,
/// 활성 탭의 세션 중에는 저장된 연결 오버레이 창을 옆에 띄우고, 활성 탭의 전체 화면을 따른다.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly ItemsControl tabStrip;
    private readonly ItemsControl tabPages;
    private readonly Button newTabButton;
    private readonly Border tabBar;
    private (WindowState State, PixelPoint Position, Size Size, WindowDecorations Decorations)? windowed;
    private WorkspaceViewModel? workspace;
    private ShellViewModel? observedShell;
    private SessionNavigationWindow? navigationWindow;
    private bool closeConfirmed;
    private bool closeRequested;
    private bool spanAfterRestore;

    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
        tabStrip = this.FindControl<ItemsControl>("TabStrip")!;
        tabPages = this.FindControl<ItemsControl>("TabPages")!;
        newTabButton = this.FindControl<Button>("NewTabButton")!;
        tabBar = this.FindControl<Border>("TabBar")!;
        // Each tab keeps its own view; only the active one is visible.
        tabPages.ItemTemplate = new FuncDataTemplate<SessionTabViewModel>((tab, _) => new ShellView
        {
            DataContext = tab.Shell,
            [!IsVisibleProperty] = new Binding(nameof(SessionTabViewModel.IsActive)) { Source = tab }
        });
        PositionChanged += (_, _) => PlaceNavigationWindow();
        SizeChanged += (_, _) =>
        {
            PlaceNavigationWindow();
            PlaceSpanAfterRestore();
        };
    }

    public void AttachWorkspace(WorkspaceViewModel value)
    {
        if (workspace is not null)
        {
            workspace.PropertyChanged -= OnWorkspacePropertyChanged;
        }

        workspace = value;
        workspace.PropertyChanged += OnWorkspacePropertyChanged;
        tabStrip.ItemsSource = workspace.Tabs;
        tabPages.ItemsSource = workspace.Tabs;
        newTabButton.Command = workspace.NewTabCommand;
        ObserveActiveShell();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Live sessions end gracefully (with the user's consent) before the window really closes.
        if (closeConfirmed || workspace is null || !workspace.Tabs.Any(tab => tab.Shell.IsSessionActive))
        {
            return;
        }

        e.Cancel = true;
        _ = ConfirmCloseAsync(workspace);
    }

    protected override void OnClosed(EventArgs e)
    {
        navigationWindow?.Close();
        navigationWindow = null;
        base.OnClosed(e);
    }

    private async Task ConfirmCloseAsync(WorkspaceViewModel target)
    {
        if (closeRequested)
        {
            return;
        }

        closeRequested = true;
        try
        {
            if (await target.RequestWindowCloseAsync())
            {
                closeConfirmed = true;
                Close();
            }
        }
        finally
        {
            closeRequested = false;
        }
    }

    private void OnWorkspacePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceViewModel.ActiveShell))
        {
            ObserveActiveShell();
        }
    }

    private void ObserveActiveShell()
    {
        if (observedShell is not null)
        {
            observedShell.PropertyChanged -= OnActiveShellPropertyChanged;
        }

        observedShell = workspace?.ActiveShell;
        // The title and the overlay window follow the active tab.
        DataContext = observedShell;
        if (observedShell is not null)
        {
            observedShell.PropertyChanged += OnActiveShellPropertyChanged;
        }

        UpdateNavigationWindow();
        FollowFullScreen();
    }

    private void OnActiveShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.IsSessionNavigationVisible))
        {
            UpdateNavigationWindow();
        }
        else if (e.PropertyName is nameof(ShellViewModel.IsFullScreen) or nameof(ShellViewModel.IsFullScreenHeldForConnect)
                 or nameof(ShellViewModel.FullScreenSpanBounds))
        {
            FollowFullScreen();
        }
    }

    /// <summary>
    /// The window is full screen while the active tab is, or is held so for its next connect: on its
    /// screen, or without a frame over the monitors the session spans. Only the session shows; leaving
    /// restores the window as it was.
    /// </summary>
    private void FollowFullScreen()
    {
        var fullScreen = observedShell is { IsFullScreen: true } or { IsFullScreenHeldForConnect: true };
        tabBar.IsVisible = !fullScreen;
        spanAfterRestore = false;
        if (!fullScreen)
        {
            if (windowed is not { } was) return;
            windowed = null;
            WindowDecorations = was.Decorations;
            WindowState = was.State;
            if (was.State != WindowState.Normal) return;
            Position = was.Position;
            (Width, Height) = (was.Size.Width, was.Size.Height);
            return;
        }

        windowed ??= (WindowState, Position, ClientSize, WindowDecorations);
        if (observedShell!.FullScreenSpanBounds is not { } span)
        {
            WindowState = WindowState.FullScreen;
            return;
        }

        spanAfterRestore = WindowState == WindowState.FullScreen;
        WindowState = WindowState.Normal;
        WindowDecorations = WindowDecorations.None;
        Position = new PixelPoint(span.Left, span.Top);
        (Width, Height) = (span.Width / DesktopScaling, span.Height / DesktopScaling);
    }

    /// <summary>
    /// Leaving the window manager's full screen for a span, the manager may restore the earlier size
    /// after the span's bounds were set; the window then takes the span's bounds once more.
    /// </summary>
    private void PlaceSpanAfterRestore()
    {
        if (!spanAfterRestore || observedShell?.FullScreenSpanBounds is not { } span) return;
        var size = new Size(span.Width / DesktopScaling, span.Height / DesktopScaling);
        if (ClientSize == size) return;
        spanAfterRestore = false;
        Position = new PixelPoint(span.Left, span.Top);
        (Width, Height) = (size.Width, size.Height);
    }

    private void UpdateNavigationWindow()
    {
        if (observedShell is not { IsSessionNavigationVisible: true } || !IsVisible)
        {
            navigationWindow?.Hide();
            return;
        }

        navigationWindow ??= new SessionNavigationWindow();
        navigationWindow.DataContext = observedShell;
        navigationWindow.AttachTabs(workspace?.Tabs);
        PlaceNavigationWindow();
        if (!navigationWindow.IsVisible)
        {
            navigationWindow.Show(this);
        }
    }

    private void PlaceNavigationWindow()
    {
        if (navigationWindow is null)
        {
            return;
        }

        // The overlay lies along the left edge of the main window, over its full height.
        navigationWindow.Position = Position;
        navigationWindow.Height = Math.Max(navigationWindow.MinHeight, Bounds.Height);
    }
}
