/*
 * Builds, in code, the controls used to display items in the shell view: a recent-endpoint row
 * with a remove button, a wrap panel for options, color-depth text, RDP option text and option
 * checkboxes. Each builder binds to whatever item is set as the control's DataContext, using
 * reflection paths.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace XRemote.App.Views;

public sealed partial class ShellView
{
    private static RdpOptionDisplayConverter CreateRdpOptionDisplayConverter()
    {
        return new RdpOptionDisplayConverter();
    }

    private Control BuildRecentEndpointItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // A pathless binding targets the item itself, so the row shows the endpoint's string form.
        label.Bind(TextBlock.TextProperty, new ReflectionBinding());
        grid.Children.Add(label);

        var removeButton = new Button();
        Grid.SetColumn(removeButton, 1);
        removeButton.Classes.Add("recentRemove");
        // The row's DataContext is the endpoint, so the command is resolved from the view's Root
        // control's DataContext instead.
        removeButton.Bind(Button.CommandProperty, new ReflectionBinding("DataContext.RemoveRecentEndpointCommand")
        {
            Source = this.FindControl<Control>("Root")
        });
        // Passes the endpoint item itself, which tells the command which entry to remove.
        removeButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        ToolTip.SetTip(removeButton, "목록에서 삭제");
        AutomationProperties.SetName(removeButton, "최근 컴퓨터 목록에서 삭제");

        // Two crossing strokes draw an X, scaled uniformly into the 8x8 box.
        var icon = new Path
        {
            Data = Geometry.Parse("M0,0 L8,8 M8,0 L0,8"),
            Width = 8,
            Height = 8,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.2
        };
        // Binding to the resource observable lets the stroke follow later changes to the
        // Text.Secondary resource.
        icon.Bind(Shape.StrokeProperty, icon.GetResourceObservable("Text.Secondary"));
        removeButton.Content = icon;
        grid.Children.Add(removeButton);

        return grid;
    }

    private static Control BuildOptionsPanel()
    {
        return new WrapPanel();
    }

    private static Control BuildColorDepthItem()
    {
        var text = new TextBlock();
        // The value gets a unit suffix, so 24 displays as "24비트".
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(".")
        {
            StringFormat = "{0}비트"
        });
        return text;
    }

    private Control BuildRdpOptionItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new ReflectionBinding
        {
            Converter = this.FindResource("RdpOptionDisplay") as IValueConverter
        });
        return text;
    }

    private static Control BuildSelectableOption()
    {
        var check = new CheckBox();
        check.Bind(ContentControl.ContentProperty, new ReflectionBinding("Label"));
        check.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsSelected"));
        // Label supplies both the visible content and the accessible name, so screen readers
        // announce the same text.
        check.Bind(AutomationProperties.NameProperty, new ReflectionBinding("Label"));
        return check;
    }
}
