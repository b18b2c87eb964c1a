/*
 * Declares four property dispositions and three file signature states.
 */
namespace XRemote.Core;

public enum RdpPropertyDisposition
{
    Mapped,
    Preserved,
    ExplicitUnsupported,
    SecurityStripped
}

public enum RdpFileSignatureState
{
    Unsigned,
    PresentUnverified,
    Malformed
}
