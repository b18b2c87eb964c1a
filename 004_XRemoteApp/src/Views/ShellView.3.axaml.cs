using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using XRemote.App.Reporting;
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
            endpoints.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildRecentEndpointItem());
        }

        if (this.FindControl<ComboBox>("ColorDepthBox") is { } colorDepths)
        {
            colorDepths.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildColorDepthItem());
        }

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
                control.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildOptionsPanel());
            }
        }
    }
}
