/*
 * Immutable record of gateway settings. Endpoint is nullable, so an instance can carry no gateway
 * address at all.
 */
namespace XRemote.Abstractions;

public sealed record GatewayOptions
{
    public RdpEndpoint? Endpoint { get; init; }
    public bool AutoDetect { get; init; }
    public string? UserNameHint { get; init; }
    public string? CredentialReference { get; init; }
    public bool BypassForLocalAddresses { get; init; }
    /// <summary>
    /// Password is the default method. CredentialSource keeps its enum's default value unless it is
    /// set.
    /// </summary>
    public GatewayAuthenticationMethod AuthenticationMethod { get; init; } = GatewayAuthenticationMethod.Password;
    public GatewayCredentialSource CredentialSource { get; init; }
    public bool PromptCredentialOnce { get; init; }
}
