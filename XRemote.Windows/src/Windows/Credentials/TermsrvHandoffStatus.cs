/*
 * Outcomes of a credential handoff, including reuse of an existing target.
 */
namespace XRemote.Windows.Credentials;

public enum TermsrvHandoffStatus
{
    Success,
    SourceNotFound,
    TargetConflict,
    InvalidReference,
    InvalidTarget,
    NativeFailure,
    UsingExistingTarget
}
