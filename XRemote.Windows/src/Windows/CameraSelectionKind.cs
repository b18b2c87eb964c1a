/*
 * Which cameras to redirect, and the steps that change the redirection collection.
 */
namespace XRemote.Windows;

public enum CameraSelectionKind
{
    All,
    InstanceId,
    SymbolicLink
}

public enum CameraRedirectionOperationKind
{
    ClearCollection,
    RedirectAll,
    RedirectInstance,
    RedirectSymbolicLink
}
