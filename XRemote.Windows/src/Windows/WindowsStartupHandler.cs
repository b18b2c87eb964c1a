using XRemote.App.Platform;
using XRemote.App.ViewModels;
using XRemote.Core;
using XRemote.Windows.Shadow;

namespace XRemote.Windows;

/// <summary>
/// The startup handler Program configures: runs after the window is up and hands the command line,
/// as MstscCommandInventory places each option, to the ShellViewModel. Nothing here connects.
/// </summary>
public sealed class WindowsStartupHandler(IReadOnlyList<string> arguments, IMonitorInventory monitors)
{
    public async Task RunAsync(ShellViewModel viewModel, CancellationToken cancellationToken)
    {
        if (arguments.Count == 0) return;
        // A profile link is a single xremote: argument; it only selects an existing profile.
        if (arguments.Count == 1 && arguments[0].StartsWith("xremote:", StringComparison.OrdinalIgnoreCase))
        {
            var profile = ProfileActivationUri.Parse(arguments[0]);
            await (profile.IsSuccess ? viewModel.ApplyProfileActivationAsync(profile.Value) : viewModel.ApplyStartupFailureAsync(profile.Message!));
            return;
        }
        var parsed = MstscCommandLineParser.Parse(arguments);
        if (!parsed.IsSuccess) { await viewModel.ApplyStartupFailureAsync(parsed.Message!); return; }
        var command = parsed.Value!;
        if (command.Kind == MstscCommandKind.ListMonitors)
        {
            var list = await monitors.ListAsync(cancellationToken);
            await viewModel.ApplyStartupActionResultAsync(list.Count > 0, "모니터 목록",
                list.Count > 0 ? "모니터: " + string.Join(", ", list.Select(m => new MonitorItemViewModel(m, () => { }).Label)) : "표시할 모니터를 찾지 못했습니다.");
            return;
        }
        if (command.Kind == MstscCommandKind.Shadow)
        {
            var launched = WindowsShadowLauncher.Launch(new WindowsShadowRequest(command.Endpoint!, command.ShadowSessionId!.Value, command.ControlShadowSession, command.NoConsentPrompt));
            await viewModel.ApplyStartupActionResultAsync(launched.IsSuccess, launched.IsSuccess ? "세션 Shadow 위임됨" : "세션 Shadow 실패",
                launched.IsSuccess ? $"세션 Shadow를 mstsc 프로세스 {launched.Value}에 위임했습니다. {WindowsShadowLauncher.Limitation}" : launched.Message!);
            return;
        }
        RdpFileSelection? file = null;
        if (command.ConnectionFile is { } path)
        {
            // A file that is too large (RdpFileTooLargeException is an IOException) or unreadable
            // stays null, which ApplyStartupCommandAsync reports as the startup failure.
            try
            {
                await using var stream = File.OpenRead(path);
                file = new RdpFileSelection(Path.GetFileName(path), await RdpFileContentReader.ReadAsync(stream, cancellationToken));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        await viewModel.ApplyStartupCommandAsync(command, file);
    }
}
