/*
 * Gateway credential sources, numbered 0 to 2 in order, then Stored at 4.
 */
namespace XRemote.Abstractions;

public enum GatewayCredentialSource
{
    Ask,
    UseRemoteSession,
    SmartCard,
    Stored = 4,
}
