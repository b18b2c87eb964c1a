/*
 * Sizes the shell layout from its own width and drives validation focus and display-size reporting
 * from its view model. Each size change recomputes compact or wide mode, pane and editor sizes,
 * and the "touch" and "compact" style classes through the pure ComputeLayoutMetrics. Attaching to
 * a window, and each later move of that window, reports the current screen's size to the view
 * model. A ValidationFocusVersion change selects the view model's settings tab, then focuses the
 * control whose automation name or check box text matches ValidationFocusTarget.
 */
using Avalonia.Controls;
using XRemote.App.ViewModels;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;

namespace XRemote.App.Views;

/// <summary>
/// Owns responsive shell metrics.
/// </summary>
public sealed partial class ShellView : UserControl
{
    public static readonly StyledProperty<bool> IsCompactProperty =
        AvaloniaProperty.Register<ShellView, bool>(nameof(IsCompact));

    public static readonly StyledProperty<bool> IsWideProperty =
        AvaloniaProperty.Register<ShellView, bool>(nameof(IsWide), true);

    public static readonly StyledProperty<double> ProfilePaneWidthProperty =
        AvaloniaProperty.Register<ShellView, double>(nameof(ProfilePaneWidth), 320d);

    public static readonly StyledProperty<double> EditorHeightProperty =
        AvaloniaProperty.Register<ShellView, double>(nameof(EditorHeight), 280d);

    public static readonly StyledProperty<double> SummaryHeightProperty =
        AvaloniaProperty.Register<ShellView, double>(nameof(SummaryHeight), 180d);

    public bool IsCompact
    {
        get => GetValue(IsCompactProperty);
        private set => SetValue(IsCompactProperty, value);
    }

    public bool IsWide
    {
        get => GetValue(IsWideProperty);
        private set => SetValue(IsWideProperty, value);
    }

    public double ProfilePaneWidth
    {
        get => GetValue(ProfilePaneWidthProperty);
        private set => SetValue(ProfilePaneWidthProperty, value);
    }

    public double EditorHeight
    {
        get => GetValue(EditorHeightProperty);
        private set => SetValue(EditorHeightProperty, value);
    }

    public double SummaryHeight
    {
        get => GetValue(SummaryHeightProperty);
        private set => SetValue(SummaryHeightProperty, value);
    }

    private ShellViewModel? observedViewModel;
    private Window? observedWindow;

    public ShellView()
    {
        AvaloniaXamlLoader.Load(this);
        HookItemBuilders();
        HookSessionBar();
        // Bounds.Width is passed because this handler ignores the event arguments.
        SizeChanged += (_, _) => UpdateLayoutMode(Bounds.Width);
        AttachedToVisualTree += (_, _) =>
        {
            UpdateCurrentDisplaySize();
            // The previous window's handler is removed first, so re-attaching never leaves two
            // subscriptions or one on a stale window.
            if (observedWindow is not null)
            {
                observedWindow.PositionChanged -= OnWindowPositionChanged;
            }

            observedWindow = TopLevel.GetTopLevel(this) as Window;
            if (observedWindow is not null)
            {
                observedWindow.PositionChanged += OnWindowPositionChanged;
            }
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (observedWindow is not null)
            {
                observedWindow.PositionChanged -= OnWindowPositionChanged;
            }
            observedWindow = null;
        };
        DataContextChanged += (_, _) => ObserveViewModel();
        // Before the first layout, Bounds.Width is usually zero, and ComputeLayoutMetrics treats
        // zero or less as compact.
        UpdateLayoutMode(Bounds.Width);
    }

    private void ObserveViewModel()
    {
        // Unsubscribing from the old view model stops it from pulling focus once it is replaced. A
        // DataContext that is not a ShellViewModel leaves nothing observed.
        if (observedViewModel is not null)
        {
            observedViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        observedViewModel = DataContext as ShellViewModel;
        if (observedViewModel is not null)
        {
            observedViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a change to this version counter triggers focus, so raising it again re-runs focus
        // even when the target name is unchanged.
        if (args.PropertyName != nameof(ShellViewModel.ValidationFocusVersion))
        {
            return;
        }

        if (sender is not ShellViewModel viewModel)
        {
            return;
        }

        // Posting at Loaded priority runs the focus work after pending layout, not inside the
        // property-change notification.
        Dispatcher.UIThread.Post(() => FocusValidationTarget(viewModel), DispatcherPriority.Loaded);
    }

    private void FocusValidationTarget(ShellViewModel viewModel)
    {
        // Only the first TabControl in the visual tree is used. With none, nothing is selected or
        // focused.
        var tabs = this.GetVisualDescendants().OfType<TabControl>().FirstOrDefault();
        if (tabs is null)
        {
            return;
        }

        tabs.SelectedIndex = viewModel.SelectedSettingsTabIndex;
        // The second post lets the newly selected tab's content enter the visual tree before it is
        // searched.
        Dispatcher.UIThread.Post(() =>
        {
            var targetName = viewModel.ValidationFocusTarget;
            if (string.IsNullOrWhiteSpace(targetName))
            {
                return;
            }

            // Matching is ordinal and case-sensitive. It uses a control's automation name, or a
            // check box's string content, and takes the first match in tree order. No match leaves
            // focus unchanged.
            var target = this.GetVisualDescendants()
                .OfType<Control>()
                .FirstOrDefault(control =>
                    string.Equals(
                        AutomationProperties.GetName(control), targetName, StringComparison.Ordinal)
                    || (control is CheckBox checkBox && checkBox.Content is string content
                        && string.Equals(content, targetName, StringComparison.Ordinal)));
            // A delimited editor forwards focus to its first inner editor instead of focusing
            // itself.
            if (target is DelimitedSettingEditor editor)
            {
                editor.FocusFirstEditor();
                return;
            }

            target?.Focus();
        }, DispatcherPriority.Loaded);
    }

    private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
    {
        UpdateCurrentDisplaySize();
    }

    private void UpdateCurrentDisplaySize()
    {
        var screens = TopLevel.GetTopLevel(this)?.Screens;
        if (screens is null)
        {
            return;
        }

        var screen = screens.ScreenFromVisual(this);
        // Nothing is reported when the screen is unknown or the DataContext is not a
        // ShellViewModel.
        if (screen is null || DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        viewModel.UpdateCurrentDisplaySize(screen.Bounds.Width, screen.Bounds.Height);
    }

    private void UpdateLayoutMode(double width)
    {
        // Touch mode is chosen only by whether the app runs on Android, not by any input device.
        var metrics = ComputeLayoutMetrics(width, OperatingSystem.IsAndroid());
        IsCompact = metrics.IsCompact;
        IsWide = !metrics.IsCompact;
        ProfilePaneWidth = metrics.ProfilePaneWidth;
        EditorHeight = metrics.EditorHeight;
        // Summary height is set to a fixed 194 on every update, replacing the registered default
        // of 180.
        SummaryHeight = 194d;
        Classes.Set("touch", metrics.IsTouch);
        Classes.Set("compact", metrics.IsCompact);
    }

    public static ShellLayoutMetrics ComputeLayoutMetrics(double width, bool isTouch)
    {
        // Touch layouts go compact below 900 and others below 1280. For example, width 1000 is
        // compact on desktop but wide on touch.
        var compact = width <= 0 || width < (isTouch ? 900 : 1280);
        return new ShellLayoutMetrics(
            compact,
            isTouch,
            compact ? 0 : 320,
            isTouch ? 280 : compact ? 220 : 260);
    }
}
