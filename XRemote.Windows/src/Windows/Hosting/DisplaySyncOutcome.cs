/*
 * Result of syncing display size: applied, not applicable, or refused.
 */
namespace XRemote.Windows.Hosting;

public enum DisplaySyncOutcome
{
    Synced,
    NotApplicable,
    Rejected
}
