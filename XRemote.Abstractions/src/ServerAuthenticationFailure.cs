/*
 * Response to failed server authentication: DoNotConnect is 1, Warn is 2.
 */
namespace XRemote.Abstractions;

public enum ServerAuthenticationFailure
{
    DoNotConnect = 1,
    Warn,
}
