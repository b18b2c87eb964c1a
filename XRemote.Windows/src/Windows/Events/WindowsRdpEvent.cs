using XRemote.Abstractions;

namespace XRemote.Windows.Events;

/// <summary>
/// Describes lifecycle, diagnostic, negotiation and negotiated desktop facts
/// from the native Windows adapter before they are baked into XRemote.
/// </summary>
/// <remarks>
/// The property names use the ActiveX property and event vocabulary where a
/// direct equivalent exists, while retaining XRemote's strongly typed failure
/// classification.
/// </remarks>
public sealed record WindowsRdpEvent
{
    /// <summary>Gets what changed in the native session.</summary>
    public required WindowsRdpEventKind Kind { get; init; }

    /// <summary>
    /// Gets the stable failure class when <see cref="Kind" /> is
    /// <see cref="WindowsRdpEventKind.LoginFailed" />, <see cref="WindowsRdpEventKind.FatalError" /> or
    /// <see cref="WindowsRdpEventKind.Disconnected" />.
    /// </summary>
    public FailureKind? Failure { get; init; }

    /// <summary>Gets the concise status or failure message shown to the user.</summary>
    public required string UserMessage { get; init; }

    /// <summary>
    /// Gets the native diagnostic or disconnect code when one is available.
    /// </summary>
    public int? DiagnosticCode { get; init; }

    /// <summary>
    /// Gets the native diagnostic detail when one is available.
    /// </summary>
    public int? DiagnosticDetail { get; init; }

    /// <summary>Gets the requested or actual desktop width in pixels.</summary>
    public int? Width { get; init; }

    /// <summary>Gets the requested or actual desktop height in pixels.</summary>
    public int? Height { get; init; }

    /// <summary>
    /// Gets the raw ActiveX network quality level. <c>0</c> means quality is
    /// unknown and does not by itself imply a valid connection.
    /// </summary>
    public uint? NetworkQualityLevel { get; init; }

    /// <summary>Gets the raw negotiated bandwidth value.</summary>
    public int? Bandwidth { get; init; }

    /// <summary>Gets the raw negotiated round-trip time value.</summary>
    public int? RoundTripTime { get; init; }

    /// <summary>Gets the maximum attempt count of the automatic reconnection event.</summary>
    public int? MaximumAttemptCount { get; init; }

    /// <summary>Gets whether the automatic reconnection event reports the network available.</summary>
    public bool? NetworkAvailable { get; init; }

    /// <summary>Gets the remote server identity being monitored when known.</summary>
    public string? ServerIdentity { get; init; }

    /// <summary>
    /// Gets English policy or evidence text. Callers must localize this before
    /// exposing it in a product UI.
    /// </summary>
    public string? PolicyReason { get; init; }

    /// <summary>Gets a virtual channel name reported by the RDP client.</summary>
    public string? ChannelName { get; init; }
}
