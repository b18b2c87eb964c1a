/*
 * Immutable record holding what an RDP file import produced: a required endpoint, settings that
 * fall back to defaults when unset, and lists of unrecognized entries and warnings.
 */
using XRemote.Abstractions;

namespace XRemote.Core;

public sealed record RdpFileImport
{
    public required RdpEndpoint Endpoint { get; init; }

    public string? UserNameHint { get; init; }

    public ConnectionOptions Options { get; init; } = new ConnectionOptions();

    public int AuthenticationLevel { get; init; } = 2;

    public bool AdministrativeSession { get; init; }

    public RdpGatewayUsageMethod GatewayUsageMethod { get; init; }

    /// <summary>
    /// Empty by default, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<RdpFileEntry> UnknownEntries { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    public RdpFileSecurityInfo SecurityInfo { get; init; } = new RdpFileSecurityInfo();
}
