/*
 * Runs command-line argument lists through WindowsStartupHandler against a ShellViewModel over the
 * fixture's JSON stores. The view model is built and initialized on the first Start only. Each
 * later Start in the same test therefore acts on the state earlier ones left behind. Tests cover
 * profile links, .rdp files, server options, help, the monitor list from a fixed two-monitor
 * double, and handing shadow sessions to an external process.
 */
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.App.ViewModels;
using XRemote.Core;
using XRemote.Windows;

namespace XRemote.Tests;

/// <summary>
/// Issue 9's command-line jobs through WindowsStartupHandler into a ShellViewModel over real JSON
/// stores on temporary files; only the monitor inventory and UI dispatcher are doubles.
/// </summary>
public sealed class StartupTests : ShellFixture
{
    // The window comes up (InitializeAsync) once; then the handler runs as App dispatches it.
    private async Task Start(params string[] args)
    {
        // Created once per test; later calls reuse it so their effects accumulate on one view
        // model.
        if (vm is null)
        {
            vm = new ShellViewModel(store, draftStore: new JsonConnectionDraftStore(Path.Combine(directory, "draft.json")), uiDispatcher: new InlineUi())
            { DisposesStores = false };
            await vm.InitializeAsync();
        }
        // A new handler per call, holding only that call's arguments.
        await new WindowsStartupHandler(args, new Monitors()).RunAsync(vm, vm.LifetimeToken);
    }

    [Fact]
    public async Task ProfileLinkSelectsSavedProfileWithoutConnecting()
    {
        var id = Guid.NewGuid();
        await store.SaveAsync(Profile("Office", "office.example.com") with { ProfileId = id });

        await Start($"xremote://profile/{id}");
        Assert.Equal(id, vm.SelectedProfile!.ProfileId);
        Assert.Equal("프로필 URI로 기존 프로필 선택됨 · 자동 연결 안 함", vm.ConnectionState);

        // An unknown profile id selects nothing and sets a validation message.
        await Start($"xremote://profile/{Guid.NewGuid()}");
        Assert.Equal("프로필 URI가 가리키는 기존 프로필을 찾을 수 없습니다.", vm.ValidationMessage);
    }

    [Fact]
    public async Task RdpFileAndEditOpenForReviewOversizedIsRefused()
    {
        // Relative: the parser reads an argument starting with '/' (a Unix absolute path) as an option.
        var path = Path.GetRelativePath(Environment.CurrentDirectory, Path.Combine(directory, "office.rdp"));
        // The file gives an address with a port plus a width and height, which the editor should
        // pick up.
        await File.WriteAllTextAsync(path, "full address:s:files.example.com:3390\r\ndesktopwidth:i:1024\r\ndesktopheight:i:768\r\n");

        await Start(path);
        Assert.Equal(("files.example.com:3390", 1024, "RDP 파일 가져오기 · 저장 전 검토 필요"), (vm.Editor.Endpoint, vm.Editor.Width, vm.ConnectionState));
        await Start("/edit", path);
        Assert.Equal("RDP 파일 편집 · 저장 전 검토 필요", vm.ConnectionState);

        // One byte more than 1,048,576 (1 MiB), since each 'x' is one byte in UTF-8; a file this
        // size is refused.
        await File.WriteAllTextAsync(path, new string('x', 1_048_577));
        await Start(path);
        Assert.Equal(("시작 RDP 파일을 읽지 못했습니다.", "시작 인자 처리 실패"), (vm.ValidationMessage, vm.ConnectionState));
    }

    [Fact]
    public async Task ServerOptionsFillEditorConflictingOptionsAreRefused()
    {
        await Start("/v:host:3390", "/w:1600", "/h:900");
        Assert.Equal(("host:3390", 1600, 900), (vm.Editor.Endpoint, vm.Editor.Width, vm.Editor.Height));
        Assert.Equal("명령행 연결 설정 · 저장 전 검토 필요", vm.ConnectionState);

        await Start("/f", "/w:800");
        // /f conflicts with /w or /h, and the whole argument list fails.
        Assert.Equal(("/f와 /w 또는 /h는 동시에 사용할 수 없습니다.", "시작 인자 처리 실패"), (vm.ValidationMessage, vm.ConnectionState));
    }

    [Fact]
    public async Task HelpMonitorListAndShadowDelegation()
    {
        await Start("/?");
        Assert.StartsWith("사용법: xRemote", vm.NoticeMessage);

        await Start("/l");
        // The second entry shows 1280 × 1024: 3200 − 1920 by 1024 − 0, so the last two values act
        // as the right and bottom edges.
        Assert.Equal(("모니터 목록", "모니터: 1: 1920 × 1080 (기본), 2: 1280 × 1024"), (vm.ConnectionState, vm.NoticeMessage));

        // Where Windows is absent the launcher starts mstsc.exe from PATH: the stand-in in stubs/bin.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "XRemote.sln"))) root = Path.GetDirectoryName(root)!;
        var path = Environment.GetEnvironmentVariable("PATH");
        // Puts stubs/bin first on PATH, and the finally block restores it, so only this Start
        // finds the mstsc.exe there.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + Path.PathSeparator + path);
        try { await Start("/shadow:2", "/v:host", "/control"); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Equal("세션 Shadow 위임됨", vm.ConnectionState);
        // The notice reports which mstsc process took over the shadow session.
        Assert.StartsWith("세션 Shadow를 mstsc 프로세스 ", vm.NoticeMessage);
    }

    private sealed class Monitors : IMonitorInventory
    {
        public Task<IReadOnlyList<MonitorGeometry>> ListAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<MonitorGeometry>>([new(1, 0, 0, 1920, 1080, true), new(2, 1920, 0, 3200, 1024, false)]);
    }
}
