using Avalonia;
using XRemote.App.Reporting;
using XRemote.App.Views;
using XRemote.Core;

namespace XRemote.Desktop;

/// <summary>
/// The start: the stores and services are configured on App before the desktop lifetime runs.
/// The command line and the platform (the Windows session surface, credential prompt, monitor and
/// drive inventories) are joined by their own issues; until then App's own fallbacks answer.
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

        return AppBuilder.Configure<App.App>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }
}
