/*
 * Gateway sign-in methods; values run 0, 1, then 4, with no 2 or 3.
 */
namespace XRemote.Abstractions;

public enum GatewayAuthenticationMethod
{
    Prompt,
    SmartCard,
    Password = 4,
}
