/*
 * Declares immutable records for one RDP file entry and for a file's signature and risky-setting
 * details.
 */
namespace XRemote.Core;

public sealed record RdpFileEntry(string Key, char Type, string Value);

public sealed record RdpFileSecurityInfo
{
    /// <summary>
    /// The defaults describe an unsigned file with no signed or risky settings.
    /// </summary>
    public RdpFileSignatureState SignatureState { get; init; } = RdpFileSignatureState.Unsigned;
    public IReadOnlyList<string> SignedSettingNames { get; init; } = Array.Empty<string>();
    public string? PublisherDisplayName { get; init; }
    public IReadOnlyList<string> RiskySettings { get; init; } = Array.Empty<string>();
}
