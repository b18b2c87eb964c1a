using System.ComponentModel;
using XRemote.Abstractions;

namespace XRemote.App.ViewModels;

/// <summary>Represents a candidate monitor in the host selector.</summary>
public sealed class MonitorItemViewModel : INotifyPropertyChanged
{
    private readonly Action selectionChanged;
    private bool selected;

    /// <summary>
    /// The callback runs on every real change made through IsSelected, and it is called without a
    /// null check.
    /// </summary>
    public MonitorItemViewModel(MonitorGeometry monitor, Action selectionChanged)
    {
        this.selectionChanged = selectionChanged;
        Monitor = monitor;
    }

    /// <summary>Gets the monitor geometry.</summary>
    public MonitorGeometry Monitor { get; }

    /// <summary>Gets the stable monitor identifier.</summary>
    public int Id => Monitor.Id;

    /// <summary>Gets whether the monitor is primary.</summary>
    public bool IsPrimary => Monitor.IsPrimary;

    /// <summary>Gets a short monitor label.</summary>
    public string Label => $"{Monitor.Id}: {Monitor.Width} × {Monitor.Height}{(Monitor.IsPrimary ? " (기본)" : string.Empty)}";

    /// <summary>Gets a virtual desktop position label.</summary>
    public string PositionLabel => $"({Monitor.Left}, {Monitor.Top})";

    /// <summary>Gets or sets whether the monitor is selected for streaming.</summary>
    public bool IsSelected
    {
        get => selected;
        set
        {
            // A repeated value returns early, so neither the notice nor the callback fires.
            if (selected == value)
            {
                return;
            }

            selected = value;
            PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
            // Runs after the field and the notice are updated, so the callback sees the new value.
            selectionChanged();
        }
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Skips the callback, but bindings still get the change notice.
    /// </summary>
    internal void SetSelectedSilently(bool value)
    {
        if (selected == value)
        {
            return;
        }

        selected = value;
        PropertyChanged?.Invoke(this, new(nameof(IsSelected)));
    }
}
