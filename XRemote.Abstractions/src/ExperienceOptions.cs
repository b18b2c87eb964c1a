/*
 * Immutable record of remote-session experience settings. Its init-only properties are set when
 * the record is built or copied with a with-expression, and two instances are equal when all their
 * values match.
 */
namespace XRemote.Abstractions;

public sealed record ExperienceOptions
{
    public ConnectionType ConnectionType { get; init; } = ConnectionType.Automatic;
    public bool DetectBandwidthAutomatically { get; init; } = true;
    public bool Compression { get; init; } = true;
    /// <summary>
    /// The five visual effects from here through MenuAnimations default to false, unlike the
    /// neighbouring toggles that start true.
    /// </summary>
    public bool DesktopWallpaper { get; init; }
    public bool FontSmoothing { get; init; }
    public bool DesktopComposition { get; init; }
    public bool ShowWindowContentsWhileDragging { get; init; }
    public bool MenuAnimations { get; init; }
    public bool VisualStyles { get; init; } = true;
    public bool CursorSettings { get; init; } = true;
    public bool PersistentBitmapCache { get; init; } = true;
    public bool EfficientVideoPlayback { get; init; } = true;
}
