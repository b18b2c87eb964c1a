/*
 * Code-behind for the profile list pane that turns taps and context requests on list entries into
 * calls on the ShellViewModel's connect and delete commands. Each handler walks up from the event
 * source to the enclosing ListBoxItem and acts only when that item's DataContext is a
 * ProfileItemViewModel and the view's is a ShellViewModel. A context request builds a new
 * two-entry menu every time and reports its open state through a static flag.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Controls;
using Avalonia.VisualTree;
using XRemote.App.ViewModels;

namespace XRemote.App.Views;

public sealed partial class ProfilePaneView : UserControl
{
    /// <summary>
    /// Static, so every instance shares it: the Opened and Closed handlers of whichever menu was
    /// built set it true and false.
    /// </summary>
    internal static bool IsContextMenuOpen { get; private set; }

    public ProfilePaneView()
    {
        InitializeComponent();
    }

    private void OnProfileContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (e.Source is not Visual source)
        {
            return;
        }

        // Passing true includes the source itself, so an event raised on the ListBoxItem itself
        // still resolves.
        var item = source.FindAncestorOfType<ListBoxItem>(true);
        if (item?.DataContext is not ProfileItemViewModel profile ||
            DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        e.Handled = true;
        // Selecting first means the delete entry's CanExecute check below runs with this profile
        // selected.
        viewModel.SelectedProfile = profile;

        var connectItem = new MenuItem { Header = "연결" };
        connectItem.Click += (_, _) => viewModel.ConnectProfileCommand.Execute(profile);
        var deleteItem = new MenuItem { Header = "삭제", IsEnabled = viewModel.DeleteProfileCommand.CanExecute(null) };
        deleteItem.Click += (_, _) =>
        {
            // Selection can change while the menu is open, so it is set again and CanExecute
            // rechecked at click time.
            viewModel.SelectedProfile = profile;
            if (viewModel.DeleteProfileCommand.CanExecute(null))
            {
                viewModel.DeleteProfileCommand.Execute(null);
            }
        };
        AutomationProperties.SetName(deleteItem, $"{profile.DisplayName} 저장된 연결 삭제");
        var menu = new ContextMenu { ItemsSource = new[] { connectItem, deleteItem } };
        menu.Opened += (_, _) => IsContextMenuOpen = true;
        menu.Closed += (_, _) => IsContextMenuOpen = false;
        menu.Open(item);
    }

    private void OnProfileDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Visual source)
        {
            return;
        }

        var item = source.FindAncestorOfType<ListBoxItem>(true);
        if (item?.DataContext is not ProfileItemViewModel profile || DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        e.Handled = true;
        // Unlike a single tap, a double tap connects whether or not the profile is already
        // connected.
        viewModel.ConnectProfileCommand.Execute(profile);
    }

    private void OnProfileTapped(object? sender, TappedEventArgs e)
    {
        if (e.Source is not Visual source)
        {
            return;
        }

        var item = source.FindAncestorOfType<ListBoxItem>(true);
        if (item?.DataContext is not ProfileItemViewModel profile ||
            !profile.IsConnected ||
            DataContext is not ShellViewModel viewModel)
        {
            return;
        }

        // A single tap acts only on profiles already marked connected, and leaves the event
        // unhandled so it still reaches the list.
        viewModel.ConnectProfileCommand.Execute(profile);
    }
}
