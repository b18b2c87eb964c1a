/*
 * Immutable record of session behaviour flags. Auto-reconnect, the Windows key and every
 * connection-bar option start enabled.
 */
namespace XRemote.Abstractions;

public sealed record SessionOptions
{
    /// <summary>
    /// The administrative, public-mode and connection-sharing flags default to false, so a plain
    /// instance requests none of them.
    /// </summary>
    public bool AdministrativeSession { get; init; }
    public bool PublicMode { get; init; }
    public bool DisableConnectionSharing { get; init; }
    public bool AutoReconnect { get; init; } = true;
    public string? StartProgram { get; init; }
    public string? WorkingDirectory { get; init; }
    public bool ShowConnectionBar { get; init; } = true;
    public bool PinConnectionBar { get; init; } = true;
    public bool ShowConnectionBarMinimizeButton { get; init; } = true;
    public bool ShowConnectionBarRestoreButton { get; init; } = true;
    public bool ShowConnectionBarPinButton { get; init; } = true;
    public bool EnableWindowsKey { get; init; } = true;
}
