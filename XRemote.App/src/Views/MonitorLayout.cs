/*
 * Scales a set of monitor rectangles into a preview box, with the same factor on both axes so
 * their relative layout is kept. The factor is chosen so the combined bounds fit both the caller's
 * width and a fixed height cap. Each monitor then becomes a placement offset from the bounds'
 * top-left corner, and the result's size is the furthest right and bottom edge reached by any
 * tile.
 */
using XRemote.Abstractions;

namespace XRemote.App.Views;

public sealed record MonitorLayoutPlacement(int Id, double X, double Y, double Width, double Height);

public sealed record MonitorLayoutResult(
    double Width,
    double Height,
    IReadOnlyList<MonitorLayoutPlacement> Placements);

public static class MonitorLayout
{
    public const double MaximumHeight = 150d;
    public const double MinimumTileSize = 28d;

    public static MonitorLayoutResult Measure(
        IReadOnlyList<MonitorGeometry>? monitors,
        double availableWidth)
    {
        // With no monitors, the result is a zero-sized layout with no placements.
        if (monitors is null || monitors.Count == 0)
        {
            return new MonitorLayoutResult(0, 0, []);
        }

        // A width that is infinite, NaN or not above the minimum tile size falls back to 224.
        var limitedWidth = double.IsFinite(availableWidth) && availableWidth > MinimumTileSize
            ? availableWidth
            : 224;
        var bounds = MonitorSelection.Union(monitors);
        // Clamping to at least 1 keeps a degenerate bounds size from dividing by zero.
        var boundsWidth = Math.Max(1, bounds.Width);
        var boundsHeight = Math.Max(1, bounds.Height);
        // The smaller ratio wins, so the result stays inside both limits; bounds of 3840×1080 with
        // width 300 give min(0.078125, 0.139) = 0.078125, and a 1920-wide monitor becomes a
        // 150-wide tile.
        var scale = Math.Min(limitedWidth / boundsWidth, MaximumHeight / boundsHeight);
        if (!double.IsFinite(scale) || scale <= 0)
        {
            scale = 1;
        }

        var placements = new List<MonitorLayoutPlacement>(monitors.Count);
        double extentWidth = 0;
        double extentHeight = 0;
        foreach (var monitor in monitors.OrderBy(monitor => monitor.Id))
        {
            var left = (monitor.Left - bounds.Left) * scale;
            var top = (monitor.Top - bounds.Top) * scale;
            // Enlarging small tiles to 28 can push them past the scaled bounds, which is why the
            // extent is measured from the placements.
            var width = Math.Max(MinimumTileSize, monitor.Width * scale);
            var height = Math.Max(MinimumTileSize, monitor.Height * scale);
            placements.Add(new MonitorLayoutPlacement(monitor.Id, left, top, width, height));
            extentWidth = Math.Max(extentWidth, left + width);
            extentHeight = Math.Max(extentHeight, top + height);
        }

        return new MonitorLayoutResult(extentWidth, extentHeight, placements);
    }
}
