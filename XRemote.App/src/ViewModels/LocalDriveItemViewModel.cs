/*
 * Describes one selectable local drive whose label shows the first two characters of its root.
 * Setting IsSelected to a new value raises PropertyChanged and then calls the owner's callback,
 * while SetSelectedSilently changes and notifies without calling it, so the owner can update items
 * without being called back.
 */
using System.ComponentModel;

namespace XRemote.App.ViewModels;

public sealed class LocalDriveItemViewModel : INotifyPropertyChanged
{
    private readonly Action selectionChanged;
    private bool selected;

    public LocalDriveItemViewModel(string root, Action selectionChanged)
    {
        this.selectionChanged = selectionChanged;
        Root = root;
    }

    public string Root { get; }
    /// <summary>
    /// Root needs at least two characters or Substring throws; a root of "D:\" puts "D:" into the
    /// label.
    /// </summary>
    public string Label => "로컬 디스크 (" + Root.Substring(0, 2) + ")";

    public bool IsSelected
    {
        get => selected;
        set
        {
            if (selected == value)
                return;
            selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            selectionChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void SetSelectedSilently(bool value)
    {
        if (selected == value)
            return;
        selected = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
    }
}
