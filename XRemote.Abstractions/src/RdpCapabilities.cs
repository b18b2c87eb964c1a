/*
 * Immutable set of remote desktop feature flags, each false until an initializer sets it.
 */
namespace XRemote.Abstractions;

/// <summary>
/// Record equality compares all eleven flags, so two capability sets are equal only when every flag
/// matches.
/// </summary>
public sealed record RdpCapabilities
{
    public bool MultiMonitor { get; init; }

    public bool DynamicResolution { get; init; }

    public bool Gateway { get; init; }

    public bool ClipboardRedirection { get; init; }

    public bool DriveRedirection { get; init; }

    public bool PrinterRedirection { get; init; }

    public bool SmartCardRedirection { get; init; }

    public bool AudioPlayback { get; init; }

    public bool AudioCapture { get; init; }

    public bool RemoteCredentialGuard { get; init; }

    public bool RestrictedAdmin { get; init; }
}
