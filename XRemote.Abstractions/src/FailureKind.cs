/*
 * Categories of failure a result can report, from bad input and missing profiles through network,
 * conflict and stored-data problems.
 */
namespace XRemote.Abstractions;

public enum FailureKind
{
    InvalidInput,
    ProfileNotFound,
    CredentialUnavailable,
    CapabilityUnsupported,
    PolicyDenied,
    CertificateRejected,
    AuthenticationFailed,
    NetworkUnavailable,
    TimedOut,
    Cancelled,
    RemoteDisconnected,
    LocalApiFailure,
    Conflict,
    DataCorrupt,
    SchemaUnsupported,
}
