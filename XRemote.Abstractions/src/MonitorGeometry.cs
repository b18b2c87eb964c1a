/*
 * Records for a monitor's edges and for a selected rectangle, each deriving width, height and area
 * from its edge coordinates.
 */
namespace XRemote.Abstractions;

public sealed record MonitorGeometry(int Id, int Left, int Top, int Right, int Bottom, bool IsPrimary, string DeviceName = "")
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;

    /// <summary>
    /// Casting to long before multiplying keeps a large width times height from overflowing int.
    /// </summary>
    public long Area => (long)Width * Height;
}

public sealed record MonitorSelectionBounds(int Left, int Top, int Right, int Bottom)
{
    public int Width => Right - Left;

    public int Height => Bottom - Top;

    public long Area => (long)Width * Height;
}
