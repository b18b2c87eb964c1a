/*
 * Declares five named outcomes for compatibility, with no behaviour attached.
 */
namespace XRemote.Core;

public enum CompatibilityDisposition
{
    Compatible,
    CredentialReentryRequired,
    RuntimeCapabilityRequired,
    SecurityStripped,
    NoSync
}
