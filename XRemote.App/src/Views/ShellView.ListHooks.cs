/*
 * Gives the shell's lists their item controls built in code. Combo boxes are found by name, other
 * ItemsControls by style class, and each gets a template that calls a builder for every item. The
 * monitor list becomes a grid of tiles placed by MonitorLayoutTile.Arrange, and it is rebuilt when
 * the bound view model, its monitor collection or the list's width changes.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using XRemote.App.ViewModels;

namespace XRemote.App.Views;

public sealed partial class ShellView : UserControl
{
    /// <summary>
    /// Gives the lists their item builders: recent computers, colour depths, the RDP option lists
    /// (class "rdpOption") and the drive and monitor selections (class "selectableOptions").
    /// </summary>
    private void HookItemBuilders()
    {
        if (this.FindControl<ComboBox>("EndpointBox") is { } endpoints)
        {
            // Both template arguments are ignored, so every item gets a new control from the same
            // builder.
            endpoints.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildRecentEndpointItem());
        }

        if (this.FindControl<ComboBox>("ColorDepthBox") is { } colorDepths)
        {
            colorDepths.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildColorDepthItem());
        }

        // Only the ItemsControls already in the logical tree when this runs get these templates.
        foreach (var control in this.GetLogicalDescendants().OfType<ItemsControl>())
        {
            if (control.Classes.Contains("rdpOption"))
            {
                // Null stands for "all" in the capability filter, so the template matches it too.
                control.ItemTemplate = new FuncDataTemplate(_ => true, (_, _) => BuildRdpOptionItem());
            }
            else if (control.Classes.Contains("selectableOptions"))
            {
                control.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSelectableOption());
                // The builder's result is cast to Panel, so this throws if the builder returns any
                // other control.
                control.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildOptionsPanel());
            }
        }

        HookMonitorLayout();
    }

    /// <summary>
    /// Shows the monitors as tiles at their desktop positions (MonitorLayout), rebuilt when the
    /// list or the available width changes; a tile selects its monitor.
    /// </summary>
    private void HookMonitorLayout()
    {
        if (this.FindControl<ItemsControl>("MonitorLayoutItems") is not { } items) return;
        // Tiles share a single cell of a left-aligned Grid and are placed only by their Margin
        // offsets from Arrange.
        items.ItemsPanel = new FuncTemplate<Panel?>(() => new Grid { HorizontalAlignment = HorizontalAlignment.Left });
        items.ItemTemplate = new FuncDataTemplate<MonitorLayoutTile>((_, _) => BuildMonitorTile());
        // The view model is kept so the handler can be removed from the old collection before it
        // is added to the new one; otherwise a replaced view model's monitors would still trigger
        // rebuilds.
        ShellViewModel? viewModel = null;
        // Each rebuild makes new tiles from a snapshot of the monitors and the current width; with
        // no view model, an empty array clears the tiles.
        void Rebuild(object? sender, EventArgs e) =>
            items.ItemsSource = MonitorLayoutTile.Arrange(viewModel?.AvailableMonitors.ToArray() ?? [], items.Bounds.Width);

        DataContextChanged += (sender, e) =>
        {
            if (viewModel is not null) viewModel.AvailableMonitors.CollectionChanged -= Rebuild;
            viewModel = DataContext as ShellViewModel;
            if (viewModel is not null) viewModel.AvailableMonitors.CollectionChanged += Rebuild;
            // Rebuilds at once on every context change, including a change to null.
            Rebuild(sender, e);
        };
        items.SizeChanged += (sender, e) =>
        {
            // Height changes are ignored because Arrange takes only the width.
            if (e.WidthChanged) Rebuild(sender, e);
        };
    }

    /// <summary>
    /// Every binding in the tile reads a MonitorLayoutTile, and Offset is used as the Margin that
    /// positions the tile in the grid.
    /// </summary>
    private static Control BuildMonitorTile()
    {
        var title = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding(nameof(MonitorLayoutTile.TitleText)));
        var resolution = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11 };
        resolution.Bind(TextBlock.TextProperty, new ReflectionBinding(nameof(MonitorLayoutTile.ResolutionText)));
        // The resolution line is hidden when ShowResolution is false.
        resolution.Bind(IsVisibleProperty, new ReflectionBinding(nameof(MonitorLayoutTile.ShowResolution)));
        var tile = new ToggleButton
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(2),
            Content = new StackPanel { Children = { title, resolution } }
        };
        tile.Bind(MarginProperty, new ReflectionBinding(nameof(MonitorLayoutTile.Offset)));
        tile.Bind(WidthProperty, new ReflectionBinding(nameof(MonitorLayoutTile.Width)));
        tile.Bind(HeightProperty, new ReflectionBinding(nameof(MonitorLayoutTile.Height)));
        // The TwoWay binding goes through the tile's Source to IsSelected, so clicking a tile
        // toggles the selection on the underlying monitor item rather than on the tile.
        tile.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Source.IsSelected") { Mode = BindingMode.TwoWay });
        tile.Bind(ToolTip.TipProperty, new ReflectionBinding(nameof(MonitorLayoutTile.ToolTipText)));
        tile.Bind(AutomationProperties.NameProperty, new ReflectionBinding(nameof(MonitorLayoutTile.AutomationName)));
        return tile;
    }
}
