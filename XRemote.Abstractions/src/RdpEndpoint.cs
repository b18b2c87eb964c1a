/*
 * Identifies one remote target by canonical URI, host and port, and prints as that URI.
 */
namespace XRemote.Abstractions;

/// <summary>Target identity for one remote endpoint.</summary>
public sealed record RdpEndpoint
{
    public required string CanonicalUri { get; init; }
    public required string Host { get; init; }
    public required int Port { get; init; }

    public override string ToString() => CanonicalUri;
}
