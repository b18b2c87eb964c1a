/*
 * Three outcomes of a connection attempt; Succeeded, being 0, is the default.
 */
namespace XRemote.Abstractions;

public enum ConnectionAttemptOutcome
{
    Succeeded,
    Failed,
    Cancelled,
}
