using System.Text.Json;
using Avalonia;
using XRemote.App.Reporting;
using XRemote.App.Views;
using XRemote.Core;

namespace XRemote.Desktop;

/// <summary>
/// The start: the stores, services, command line, platform (the Windows session surface,
/// credential prompt, monitor and drive inventories, remote audio) and the full-screen bar's saved
/// placement are configured on App before the desktop lifetime runs. Where Windows is absent the
/// same Windows classes run over the stand-ins in stubs/.
/// </summary>
internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var dataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "xRemote");
        Directory.CreateDirectory(dataFolder);
        using var reporting = XRemoteReportingRuntime.Create(
            dataFolder, Environment.GetEnvironmentVariable("XLAB_REPORT_PRODUCT_KEY"));

        App.App.ConfigureProfileStore(() => new JsonProfileStore(Path.Combine(dataFolder, "profiles.json")));
        App.App.ConfigureConnectionDraftStore(() => new JsonConnectionDraftStore(Path.Combine(dataFolder, "draft.json")));
        App.App.ConfigureProfileInteractions(() => new AvaloniaProfileFilePicker(), () => new AvaloniaUserConfirmation());
        App.App.ConfigureConnectionErrorPresenter(() => new AvaloniaConnectionErrorPresenter());
        App.App.ConfigureReporting(() => reporting, () => new AvaloniaTextClipboard(), () => new AvaloniaFeedbackImagePicker());
        // Credentials and monitors: the Windows classes over the native APIs on Windows, over the
        // stand-ins (stubs/WindowsPlatform) elsewhere. Drives only where there are drive letters.
        var credentialVault = OperatingSystem.IsWindows()
            ? new XRemote.Windows.Credentials.CredentialManagerVault()
            : new XRemote.Windows.Credentials.CredentialManagerVault(new XRemote.WindowsPlatform.FileCredentialStore(dataFolder));
        var credentialDialog = OperatingSystem.IsWindows()
            ? new XRemote.Windows.Credentials.CredUiCredentialPrompt(credentialVault)
            : new XRemote.Windows.Credentials.CredUiCredentialPrompt(new XRemote.WindowsPlatform.AvaloniaCredentialDialog(), credentialVault);
        App.App.ConfigureCredentialPrompt(() => new XRemote.Windows.Credentials.WindowsPlatformCredentialPrompt(credentialVault, credentialDialog));
        var monitorInventory = new XRemote.Windows.Displays.WindowsMonitorInventory(new XRemote.Windows.Displays.WindowsMonitorEnumerator(
            OperatingSystem.IsWindows() ? null : new XRemote.WindowsPlatform.DesktopMonitorSource()));
        App.App.ConfigureMonitorInventory(() => monitorInventory);
        App.App.ConfigureStartupHandler(new XRemote.Windows.WindowsStartupHandler(args, monitorInventory).RunAsync);
        if (OperatingSystem.IsWindows()) App.App.ConfigureLocalDriveInventory(() => new XRemote.Windows.WindowsLocalDriveInventory());
        // Remote audio: the process's own audio on Windows, the audio device stand-in elsewhere.
        if (OperatingSystem.IsWindows())
        {
            App.App.ConfigureRemoteAudioMute(XRemote.Windows.WindowsProcessAudio.IsMuted, XRemote.Windows.WindowsProcessAudio.SetMuted);
        }
        else
        {
            var audio = new XRemote.WindowsPlatform.AudioDevice();
            App.App.ConfigureRemoteAudioMute(audio.Muted, audio.SetMuted);
        }

        // The full-screen top bar keeps its pin and position in the data folder from one start to the next.
        var barFile = Path.Combine(dataFolder, "fullscreen-bar.json");
        var bar = ReadBarPlacement(barFile);
        App.App.ConfigureFullScreenTitleBarPlacement(bar?.CenterRatio ?? 0.5, bar?.Pinned,
            (centerRatio, pinned) => File.WriteAllText(barFile, JsonSerializer.Serialize(new BarPlacement(centerRatio, pinned))));

        // The session surface: the Windows RDP ActiveX control on Windows, its stand-in
        // (stubs/RdpControl) elsewhere; each tab gets its own.
        App.App.ConfigureSessionSurface(() => new XRemote.Windows.WindowsRdpSessionSurface(
            () => OperatingSystem.IsWindows() ? new XRemote.Windows.Hosting.ActiveXStaDispatcher() : new RdpControl.RdpControlDispatcher(),
            OperatingSystem.IsWindows() ? new XRemote.Windows.Hosting.AtlRdpActiveXHostAdapterFactory() : new RdpControl.RdpControlAdapterFactory(),
            OperatingSystem.IsWindows() ? new XRemote.Windows.WindowsRegistryActiveXRegistrationSource() : new RdpControl.RdpControlRegistration(),
            credentialVault));

        return AppBuilder.Configure<App.App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }

    private sealed record BarPlacement(double CenterRatio, bool? Pinned);

    /// <summary>No file, or one that cannot be read, leaves the bar where it starts.</summary>
    private static BarPlacement? ReadBarPlacement(string path)
    {
        try { return JsonSerializer.Deserialize<BarPlacement>(File.ReadAllText(path)); }
        catch (Exception exception) when (exception is IOException or JsonException) { return null; }
    }
}
