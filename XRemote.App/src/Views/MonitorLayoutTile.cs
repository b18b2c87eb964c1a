/*
 * Turns monitor view models into positioned preview tiles and supplies the texts each tile shows.
 * Arrange passes the view models' geometry to MonitorLayout.Measure, then pairs each returned
 * placement with the view model whose Id matches. Each tile keeps its placement as a left/top
 * Thickness plus a size. Its title, tooltip and automation name are built from the view model, and
 * Source.IsPrimary decides whether the primary-monitor wording is appended.
 */
using System.Globalization;
using Avalonia;
using XRemote.App.ViewModels;

namespace XRemote.App.Views;

public sealed class MonitorLayoutTile
{
    /// <summary>
    /// The constructor is internal, so outside this assembly tiles come only from Arrange.
    /// </summary>
    internal MonitorLayoutTile(MonitorItemViewModel source, MonitorLayoutPlacement placement)
    {
        Source = source;
        // Only the left and top sides carry values, so the tile is positioned by its offset from
        // the layout's origin.
        Offset = new Thickness(placement.X, placement.Y, 0, 0);
        Width = placement.Width;
        Height = placement.Height;
    }

    /// <summary>The monitors' tiles at their desktop positions, scaled to the available width.</summary>
    internal static MonitorLayoutTile[] Arrange(IReadOnlyList<MonitorItemViewModel> monitors, double availableWidth) =>
        MonitorLayout.Measure(monitors.Select(monitor => monitor.Monitor).ToArray(), availableWidth).Placements
            .Select(placement => new MonitorLayoutTile(monitors.First(monitor => monitor.Id == placement.Id), placement))
            .ToArray();

    public MonitorItemViewModel Source
    {
        get;
    }

    public Thickness Offset
    {
        get;
    }

    public double Width
    {
        get;
    }

    public double Height
    {
        get;
    }

    public bool IsPrimary => Source.IsPrimary;

    /// <summary>
    /// Numbers are formatted with the current culture, so the Id appears in the user's local number
    /// format.
    /// </summary>
    public string TitleText => IsPrimary
        ? string.Format(CultureInfo.CurrentCulture, "{0}번 · 기본", Source.Id)
        : string.Format(CultureInfo.CurrentCulture, "{0}번", Source.Id);

    public string ResolutionText => $"{Source.Monitor.Width} × {Source.Monitor.Height}";

    /// <summary>
    /// At the minimum tile height of 28 the resolution line is hidden, and it appears only once the
    /// tile reaches 44.
    /// </summary>
    public bool ShowResolution => Height >= 44;

    public string ToolTipText =>
        $"모니터 {Source.Id} · {ResolutionText} · 위치 {Source.PositionLabel}"
        + (IsPrimary ? " · 기본 모니터" : string.Empty);

    public string AutomationName =>
        $"모니터 {Source.Id} {ResolutionText}{(IsPrimary ? " 기본 모니터" : string.Empty)} 사용";
}
