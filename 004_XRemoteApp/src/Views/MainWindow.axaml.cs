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
/// 활성 탭의 세션 중에는 저장된 연결 오버레이 창을 옆에 띄운다.
/// </summary>
public sealed partial class MainWindow : Window
{
    private readonly ItemsControl tabStrip;
    private readonly ItemsControl tabPages;
    private readonly Button newTabButton;
    private WorkspaceViewModel? workspace;
    private ShellViewModel? observedShell;
    private SessionNavigationWindow? navigationWindow;
    private bool closeConfirmed;
    private bool closeRequested;

    public MainWindow()
    {
        AvaloniaXamlLoader.Load(this);
        tabStrip = this.FindControl<ItemsControl>("TabStrip")!;
        tabPages = this.FindControl<ItemsControl>("TabPages")!;
        newTabButton = this.FindControl<Button>("NewTabButton")!;
        // Each tab keeps its own view; only the active one is visible.
        tabPages.ItemTemplate = new FuncDataTemplate<SessionTabViewModel>((tab, _) => new ShellView
        {
            DataContext = tab.Shell,
            [!IsVisibleProperty] = new Binding(nameof(SessionTabViewModel.IsActive)) { Source = tab }
        });
        PositionChanged += (_, _) => PlaceNavigationWindow();
        SizeChanged += (_, _) => PlaceNavigationWindow();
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
    }

    private void OnActiveShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.IsSessionNavigationVisible))
        {
            UpdateNavigationWindow();
        }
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
