/*
 * Immutable per-connection security settings; as a record, two instances holding equal values
 * compare equal.
 */
namespace XRemote.Abstractions;

public sealed record SecurityOptions
{
    public string Domain { get; init; } = string.Empty;

    public bool EnableRdsAadAuthentication { get; init; }

    public string KdcProxyName { get; init; } = string.Empty;

    /// <summary>
    /// Only boolean defaulting to true; every other flag starts false.
    /// </summary>
    public bool RequireNetworkLevelAuthentication { get; init; } = true;

    public bool EnableRemoteCredentialGuard { get; init; }

    public bool EnableRestrictedAdmin { get; init; }

    public bool PromptForCredentials { get; init; }

    public bool AutoLogonWithoutNla { get; init; }

    /// <summary>
    /// Set to Warn explicitly, since this enum's 0 value names no member.
    /// </summary>
    public ServerAuthenticationFailure ServerAuthenticationFailure { get; init; } =
        ServerAuthenticationFailure.Warn;
}
