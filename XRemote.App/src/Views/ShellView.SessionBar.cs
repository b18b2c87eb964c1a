using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using XRemote.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace XRemote.App.Views;

public sealed partial class ShellView
{
    /// <summary>
    /// The session bar. In full screen (or held so for the next connect) only the session and this
    /// bar show, and the bar is the top bar that App's placement describes: pinned it stays, unpinned
    /// it gives way to the top edge until the pointer comes back there, and its centre handle moves it
    /// sideways. While the session's monitors can be switched it shows them as tiles marked for the
    /// next connect. Its speaker button mutes the remote audio.
    /// </summary>
    private void HookSessionBar()
    {
        var edge = this.FindControl<Border>("SessionBarEdge")!;
        var bar = this.FindControl<Border>("SessionBar")!;
        var row = (Control)bar.Parent!;
        var pin = this.FindControl<ToggleButton>("SessionBarPin")!;
        var handle = this.FindControl<Border>("SessionBarHandle")!;
        var fullScreenButton = this.FindControl<Button>("FullScreenButton")!;
        var tiles = this.FindControl<ItemsControl>("SessionMonitorTiles")!;
        var refusal = this.FindControl<TextBlock>("MonitorToggleRefusal")!;
        var mute = this.FindControl<Button>("MuteButton")!;
        var glyph = this.FindControl<Path>("MuteGlyph")!;
        tiles.ItemsPanel = new FuncTemplate<Panel?>(() => new Grid());
        ShellViewModel? viewModel = null;
        bool fullScreen = false, revealed = false, dragging = false;
        double ratio = App.FullScreenTitleBarCenterRatio, grip = 0;

        void Place()
        {
            var left = ratio * row.Bounds.Width - bar.Bounds.Width / 2;
            bar.Margin = fullScreen ? new Thickness(Math.Clamp(left, 0, Math.Max(0, row.Bounds.Width - bar.Bounds.Width)), 0, 0, 0) : default;
        }

        void Update()
        {
            Classes.Set("fullScreen", fullScreen);
            pin.IsVisible = handle.IsVisible = fullScreen;
            fullScreenButton.Content = fullScreen ? "창 모드" : "전체 화면";
            bar.IsVisible = !fullScreen || pin.IsChecked == true || revealed || dragging;
            edge.IsVisible = !bar.IsVisible;
            bar.HorizontalAlignment = fullScreen ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
            Place();
        }

        void Follow()
        {
            var now = viewModel is { IsFullScreen: true } or { IsFullScreenHeldForConnect: true };
            if (now && !fullScreen)
            {
                // Another tab may have pinned or moved the bar since this one was last full screen.
                pin.IsChecked = App.FullScreenTitleBarPinned ?? true;
                ratio = App.FullScreenTitleBarCenterRatio;
            }

            (fullScreen, revealed) = (now, false);
            Update();
        }

        // The monitor the window is on, among the inventory's monitors.
        int? CurrentMonitorId(ShellViewModel shell)
        {
            var screen = TopLevel.GetTopLevel(this)?.Screens?.ScreenFromVisual(this);
            return screen is null ? null : shell.AvailableMonitors
                .FirstOrDefault(item => item.Monitor.Left == screen.Bounds.X && item.Monitor.Top == screen.Bounds.Y)?.Id;
        }

        void ShowMonitors()
        {
            if (viewModel is not { CanToggleSessionMonitors: true } shell)
            {
                tiles.ItemsSource = null;
                refusal.IsVisible = false;
                return;
            }

            var current = CurrentMonitorId(shell);
            var marked = shell.MonitorIdsForOverlay(current);
            tiles.ItemsSource = MonitorLayoutTile.Arrange(shell.AvailableMonitors.ToArray(), 96).Select(tile =>
            {
                var button = new ToggleButton
                {
                    Content = tile.TitleText,
                    IsChecked = marked.Contains(tile.Source.Id),
                    Margin = tile.Offset,
                    Width = tile.Width,
                    Height = tile.Height,
                    Padding = new Thickness(0),
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                ToolTip.SetTip(button, tile.ToolTipText);
                AutomationProperties.SetName(button, tile.AutomationName);
                button.Click += (_, _) =>
                {
                    var reason = shell.ToggleSessionMonitor(tile.Source.Id, CurrentMonitorId(shell));
                    ShowMonitors();
                    (refusal.Text, refusal.IsVisible) = (reason, reason is not null);
                };
                return button;
            }).ToArray();
        }

        void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(ShellViewModel.IsFullScreen) or nameof(ShellViewModel.IsFullScreenHeldForConnect)) Follow();
            if (e.PropertyName is nameof(ShellViewModel.CanToggleSessionMonitors) or nameof(ShellViewModel.SessionMonitorIds)
                or nameof(ShellViewModel.HasPendingMonitorChange)) ShowMonitors();
        }

        // A tab shown again may be full screen on another monitor than when its tiles were drawn.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && IsVisible) ShowMonitors();
        };
        DataContextChanged += (_, _) =>
        {
            if (viewModel is not null) viewModel.PropertyChanged -= OnViewModelChanged;
            viewModel = DataContext as ShellViewModel;
            if (viewModel is not null) viewModel.PropertyChanged += OnViewModelChanged;
            Follow();
            ShowMonitors();
        };
        this.FindControl<Button>("ApplyMonitorsButton")!.Click += (_, _) => _ = viewModel?.ApplyPendingMonitorsAsync();

        pin.Click += (_, _) =>
        {
            App.RememberFullScreenTitleBarPinned(pin.IsChecked == true);
            Update();
        };
        edge.PointerEntered += (_, _) =>
        {
            revealed = true;
            Update();
        };
        bar.PointerEntered += (_, _) => revealed = true;
        bar.PointerExited += (_, e) =>
        {
            // Tiles rebuilt under the pointer, or a dragged handle that the bar follows a layout pass
            // late, are not the pointer leaving the bar.
            if (dragging || new Rect(bar.Bounds.Size).Contains(e.GetPosition(bar))) return;
            revealed = false;
            Update();
        };
        // Revealed from the top edge away from the bar, the bar hides again once the pointer goes
        // below it into the session without touching it: the window sees the pointer move there, or,
        // where the session's native window takes the pointer, leave the window's own surface.
        void HideAwayFromBar(object? sender, PointerEventArgs e)
        {
            if (!revealed || dragging || e.RoutedEvent == PointerMovedEvent && e.GetPosition(bar).Y < bar.Bounds.Height) return;
            revealed = false;
            Update();
        }

        bar.SizeChanged += (_, _) => Place();
        row.SizeChanged += (_, _) => Place();
        handle.PointerPressed += (_, e) =>
        {
            dragging = true;
            grip = e.GetPosition(bar).X;
            e.Pointer.Capture(handle);
        };
        handle.PointerMoved += (_, e) =>
        {
            if (!dragging || row.Bounds.Width <= 0) return;
            ratio = Math.Clamp((e.GetPosition(row).X - grip + bar.Bounds.Width / 2) / row.Bounds.Width, 0, 1);
            Place();
        };
        handle.PointerReleased += (_, e) => e.Pointer.Capture(null);
        handle.PointerCaptureLost += (_, _) =>
        {
            if (!dragging) return;
            dragging = false;
            App.RememberFullScreenTitleBarCenterRatio(ratio);
            Update();
        };

        void ShowMute()
        {
            glyph.Data = Geometry.Parse(SoundGlyphs.For(App.RemoteAudioMuted));
            ToolTip.SetTip(mute, App.RemoteAudioMuted ? "원격 오디오 음소거 해제" : "원격 오디오 음소거");
        }

        mute.Click += (_, _) => App.SetRemoteAudioMuted(!App.RemoteAudioMuted);
        TopLevel? top = null;
        AttachedToVisualTree += (_, _) =>
        {
            App.RemoteAudioMutedChanged += ShowMute;
            ShowMute();
            top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            top.PointerMoved += HideAwayFromBar;
            top.PointerExited += HideAwayFromBar;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            App.RemoteAudioMutedChanged -= ShowMute;
            if (top is null) return;
            top.PointerMoved -= HideAwayFromBar;
            top.PointerExited -= HideAwayFromBar;
        };
    }
}
