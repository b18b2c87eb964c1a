using XRemote.Abstractions;

namespace XRemote.App.Platform;

/// <summary>Asks the user to confirm an action; false when declined or closed.</summary>
public interface IUserConfirmation
{
    Task<bool> ConfirmAsync(string title, string message, string confirmButtonText, CancellationToken cancellationToken);
}

/// <summary>
/// The platform's secure credential entry and store. Profiles keep only the reference it returns.
/// </summary>
public interface IPlatformCredentialPrompt
{
    bool IsSupported { get; }
    Task<PlatformCredentialPromptResult> RequestAsync(PlatformCredentialPromptRequest request, CancellationToken cancellationToken);
    Task<PlatformCredentialDeleteResult> DeleteReferenceAsync(string credentialReference, CancellationToken cancellationToken);
    /// <summary>Whether Windows itself keeps a saved credential (TERMSRV) for this host.</summary>
    Task<bool> HasWindowsSavedHostCredentialAsync(string host, CancellationToken cancellationToken);
    Task<PlatformCredentialDeleteResult> DeleteWindowsSavedHostCredentialAsync(string host, CancellationToken cancellationToken);
}

public interface IConnectionErrorPresenter
{
    Task ShowAsync(ConnectionErrorReport report, CancellationToken cancellationToken);
}

public interface IMonitorInventory
{
    Task<IReadOnlyList<MonitorGeometry>> ListAsync(CancellationToken cancellationToken);
}

public interface ILocalDriveInventory
{
    Task<IReadOnlyList<LocalDriveDescriptor>> ListAsync(CancellationToken cancellationToken);
}

/// <summary>Builds the redacted diagnostic bundle that is saved only after the user's consent.</summary>
public interface IDiagnosticBundleProvider
{
    Task<byte[]> BuildAsync(DiagnosticBundleContext context, CancellationToken cancellationToken);
}

public enum PlatformCredentialKind
{
    Host,
    Gateway,
}

public enum PlatformCredentialPromptStatus
{
    Saved,
    Cancelled,
    Failed,
}

public enum PlatformCapabilityDisposition
{
    Supported,
    RequiresRuntimeProbe,
    Unsupported,
}

/// <summary>Unknown is kept apart from Different so an unread setting is never reported as a mismatch.</summary>
public enum PlatformAppliedSettingState
{
    Match,
    Different,
    Unknown,
}

public enum PlatformSessionEventKind
{
    Connecting,
    Connected,
    LoginCompleted,
    Disconnected,
    Failed,
    Warning,
    Reconnecting,
    Reconnected,
    CertificateWarningShown,
    CertificateWarningDismissed,
    /// <summary>The engine asks its container to go full screen, or to leave it (on Windows, the connection bar's restore).</summary>
    FullScreenRequested,
    LeaveFullScreenRequested,
}
