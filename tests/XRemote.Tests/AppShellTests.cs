using System.Windows.Input;
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.App.ViewModels;
using XRemote.Core;

namespace XRemote.Tests;

/// <summary>
/// The connection window's jobs through ShellViewModel as App creates it, over real JSON stores on
/// temporary files; only the platform ports are doubles.
/// </summary>
public sealed class AppShellTests : ShellFixture
{
    private readonly Files files = new();
    private readonly Confirm confirm = new();
    private readonly Surface surface = new();

    private string DraftPath => Path.Combine(directory, "draft.json");

    private async Task<ShellViewModel> StartAsync()
    {
        // DisposesStores is false because `store` belongs to the fixture and is shared with the
        // tab shells that later tests create.
        vm = new ShellViewModel(store, sessionSurface: surface, filePicker: files, confirmation: confirm,
            draftStore: new JsonConnectionDraftStore(DraftPath), connectionErrorPresenter: new Errors(), uiDispatcher: new InlineUi())
        { DisposesStores = false };
        await vm.InitializeAsync();
        return vm;
    }

    private static ConnectionProfile Recent(string name, string host, DateTimeOffset at) => Profile(name, host) with
    {
        RecentConnection = new ConnectionHistory { AttemptedAtUtc = at, Outcome = ConnectionAttemptOutcome.Succeeded },
    };

    /// <summary>
    /// Commands run asynchronously, so asserting right after Execute would race the work. This
    /// waits until the view model is no longer busy.
    /// </summary>
    private async Task Run(ICommand command, object? parameter = null)
    {
        command.Execute(parameter);
        await Until(() => !vm.IsBusy);
    }

    /// <summary>
    /// Reads the store itself rather than the view model, so assertions see what was actually
    /// persisted.
    /// </summary>
    private async Task<IReadOnlyList<ConnectionProfile>> Stored() => (await store.ListAsync()).Value!;

    [Fact]
    public async Task StartListsProfilesRestoresInputAndShowsCapabilities()
    {
        await store.SaveAsync(Profile("Office", "office.example.com"));
        await new JsonConnectionDraftStore(DraftPath).SaveAsync(new ConnectionDraft { EndpointInput = "typed.example.com", RecentEndpoints = ["a.example.com", "b.example.com"] });

        await StartAsync();

        Assert.Equal("Office", Assert.Single(vm.Profiles).DisplayName);
        Assert.Equal("typed.example.com", vm.EndpointInput);
        Assert.Equal(["a.example.com", "b.example.com"], vm.RecentEndpoints);
        Assert.Equal("마지막 연결 입력 복원됨", vm.ConnectionState);
        Assert.Equal(2, vm.CapabilityItems.Count);
        Assert.Equal("Test · 1.0 · Fake", vm.CapabilityEnvironment);
    }

    [Fact]
    public async Task SaveCreatesThenUpdatesTheSelectedProfileRefusesStaleSaveAndInvalidField()
    {
        await StartAsync();
        vm.NewProfileCommand.Execute(null);
        vm.Editor.DisplayName = "Office";
        vm.Editor.Endpoint = "office.example.com";
        await Run(vm.SaveProfileCommand);
        Assert.Equal("프로필을 저장했습니다.", vm.NoticeMessage);
        // Saved again from the same form (new, then as the stored profile), the profile is updated,
        // stays the selected row and is the one exported.
        vm.Editor.Width = 1600;
        await Run(vm.SaveProfileCommand);
        vm.Editor.Width = 1920;
        await Run(vm.SaveProfileCommand);
        var saved = Assert.Single(await Stored());
        Assert.Equal((1920, saved.ProfileId), (saved.Options.Display.Width, vm.SelectedProfile?.Profile.ProfileId));
        vm.ExportRdpCommand.Execute(null);
        await Until(() => files.Saved.Count == 1);
        Assert.Equal("Office.rdp", files.Saved[0].Name);

        vm.EditProfileCommand.Execute(null);
        // Writes a newer version behind the editor's back, passing the matching UpdatedAtUtc. The
        // editor's next save then carries a stale timestamp and is refused, leaving "Elsewhere"
        // stored.
        await store.SaveAsync(saved with { DisplayName = "Elsewhere", UpdatedAtUtc = saved.UpdatedAtUtc.AddSeconds(1) }, saved.UpdatedAtUtc);
        vm.Editor.Width = 1600;
        await Run(vm.SaveProfileCommand);
        Assert.Equal("프로필이 다른 작업에서 변경되었습니다.", vm.ValidationMessage);
        Assert.Equal("Elsewhere", Assert.Single(await Stored()).DisplayName);

        vm.Editor.Width = 100;
        // Run is not used here: the range check must answer before Execute returns, since the
        // asserts follow at once. The message, focus target and tab index send the user to the
        // display settings field.
        vm.SaveProfileCommand.Execute(null);
        Assert.Equal("화면 설정 값이 지원 범위를 벗어났습니다.", vm.ValidationMessage);
        Assert.Equal("데스크톱 너비", vm.ValidationFocusTarget);
        Assert.Equal(1, vm.SelectedSettingsTabIndex);

        // Saved while the filter hides it, the profile is stored and listed once the filter is cleared.
        vm.RecentOnly = true;
        vm.NewProfileCommand.Execute(null);
        vm.Editor.DisplayName = "Delta";
        vm.Editor.Endpoint = "delta.lan";
        await Run(vm.SaveProfileCommand);
        Assert.Equal(2, (await Stored()).Count);
        vm.RecentOnly = false;
        Assert.Contains(vm.Profiles, p => p.DisplayName == "Delta");
    }

    [Fact]
    public async Task DuplicateCopiesNoIdentityAndDeleteNeedsConfirmation()
    {
        // The credential reference is set so the test can show that duplicating drops it.
        await store.SaveAsync(Profile("Office", "office.example.com", credential: "xremote:ref"));
        await StartAsync();

        vm.DuplicateProfileCommand.Execute(null);
        Assert.Null(vm.Editor.ProfileId);
        Assert.Null(vm.Editor.CredentialReference);
        await Run(vm.SaveProfileCommand);
        var copy = Assert.Single(await Stored(), p => p.DisplayName == "Office 복사본");
        Assert.Null(copy.CredentialReference);

        vm.SelectedProfile = vm.Profiles.Single(p => p.DisplayName == "Office 복사본");
        // Confirm declines until Answer is set, so this first delete is cancelled and both
        // profiles stay stored.
        await Run(vm.DeleteProfileCommand);
        Assert.Equal("프로필 삭제 취소됨", vm.ConnectionState);
        Assert.Equal(2, (await Stored()).Count);

        confirm.Answer = true;
        await Run(vm.DeleteProfileCommand);
        Assert.Equal("Office", Assert.Single(await Stored()).DisplayName);
        Assert.Equal("Office", Assert.Single(vm.Profiles).DisplayName);
    }

    [Fact]
    public async Task SearchSortsAndFiltersRecent()
    {
        // alpha has no recent connection. Charlie was used 1 day ago and Bravo 2 days ago, so
        // sorting by recent puts Charlie first.
        var now = DateTimeOffset.UtcNow;
        await store.SaveAsync(Recent("Bravo", "b.example.com", now.AddDays(-2)));
        await store.SaveAsync(Profile("alpha", "a.example.com"));
        await store.SaveAsync(Recent("Charlie", "c.example.com", now.AddDays(-1)));
        await StartAsync();

        // The default order is by name with case ignored, which puts lowercase "alpha" before
        // "Bravo".
        Assert.Equal(["alpha", "Bravo", "Charlie"], vm.Profiles.Select(p => p.DisplayName));
        vm.SortMode = ProfileSortMode.Recent;
        Assert.Equal(["Charlie", "Bravo", "alpha"], vm.Profiles.Select(p => p.DisplayName));
        vm.RecentOnly = true;
        Assert.Equal(["Charlie", "Bravo"], vm.Profiles.Select(p => p.DisplayName));
        // "HA" matches with case ignored. alpha also contains "ha", but RecentOnly has already
        // filtered it out, so only Charlie is left.
        vm.SearchText = "HA";
        Assert.Equal("Charlie", Assert.Single(vm.Profiles).DisplayName);
    }

    [Fact]
    public async Task ImportShowsWarningsKeepsUnknownEntriesAndExports()
    {
        await StartAsync();
        // The imported text has a non-default port, a password entry and an unknown setting. The
        // password must be warned about and never exported; the unknown setting must survive the
        // export.
        files.Open = new RdpFileSelection("work.rdp", "full address:s:work.example.com:3390\r\npassword 51:b:00FF\r\nfuture setting:s:keep me\r\n");

        vm.ImportRdpCommand.Execute(null);
        await Until(() => vm.ConnectionState == "RDP 파일 가져옴 · 저장 전 검토 필요");
        Assert.Equal("work", vm.Editor.DisplayName);
        Assert.Equal("work.example.com:3390", vm.Editor.Endpoint);
        Assert.Contains("민감한 설정 password 51", vm.NoticeMessage);

        await Run(vm.SaveProfileCommand);
        vm.ExportRdpCommand.Execute(null);
        await Until(() => files.Saved.Count == 1);
        Assert.Equal("work.rdp", files.Saved[0].Name);
        Assert.Contains("full address:s:work.example.com:3390", files.Saved[0].Content);
        Assert.Contains("future setting:s:keep me", files.Saved[0].Content);
        Assert.DoesNotContain("password", files.Saved[0].Content);
    }

    [Fact]
    public async Task RecentComputersAreRememberedRemovedAndSavedWithTheDraft()
    {
        await StartAsync();
        surface.ConnectResult = PlatformSessionResult.Failure("연결할 수 없습니다.");
        vm.EndpointInput = "host-a.example.com";
        await Run(vm.ConnectCommand);
        Assert.Equal(["host-a.example.com"], vm.RecentEndpoints);
        var drafts = new JsonConnectionDraftStore(DraftPath);
        // The draft is written in the background, so the test polls the file until the attempted
        // endpoint appears there.
        await Until(() => drafts.LoadAsync().Result.Value?.RecentEndpoints.Count == 1);

        // The name is given in a different case, so removal matches without regard to case.
        vm.RemoveRecentEndpointCommand.Execute("HOST-A.example.com");
        Assert.Empty(vm.RecentEndpoints);
        // Disposing the view model is what puts the emptied list on disk; the assert below reads
        // it back.
        await vm.DisposeAsync();
        Assert.Empty((await drafts.LoadAsync()).Value!.RecentEndpoints);
    }

    [Fact]
    public async Task CapabilitiesFilterExportAndBundleNeedsConsent()
    {
        await StartAsync();
        // "usb" finds "USB" with case ignored. Of the double's two capabilities, only Drives is
        // Supported.
        vm.CapabilitySearch = "usb";
        Assert.Equal("USB", Assert.Single(vm.CapabilityItems).Feature);
        vm.CapabilitySearch = "";
        vm.CapabilityFilter = PlatformCapabilityDisposition.Supported;
        Assert.Equal("Drives", Assert.Single(vm.CapabilityItems).Feature);

        vm.ExportCapabilityReportCommand.Execute(null);
        await Until(() => files.Saved.Count == 1);
        Assert.Equal("xremote-capabilities.json", files.Saved[0].Name);
        Assert.Contains("\"feature\": \"USB\"", files.Saved[0].Content);

        // The first export is declined, so no file is written: Saved still holds only the
        // capability report. The second export goes ahead after Answer becomes true.
        await Run(vm.ExportDiagnosticBundleCommand);
        Assert.Equal("진단 번들 내보내기 취소됨 · 파일 생성 안 함", vm.ConnectionState);
        Assert.Single(files.Saved);
        confirm.Answer = true;
        await Run(vm.ExportDiagnosticBundleCommand);
        Assert.Equal("xremote-diagnostics.json", files.Saved[1].Name);
    }

    [Fact]
    public async Task TabsOpenSwitchAndCloseEachWithItsOwnProfilePane()
    {
        await store.SaveAsync(Profile("Office", "office.example.com"));
        // The factory builds every new tab's shell over the same store, so a profile saved through
        // one tab shows up in the other.
        var workspace = new WorkspaceViewModel(() => new ShellViewModel(store, sessionSurface: new Surface(),
            confirmation: confirm, uiDispatcher: new InlineUi()) { DisposesStores = false }, await StartAsync());

        var second = workspace.OpenTab(null);
        await Until(() => second.Shell.Profiles.Count == 1);
        Assert.Equal(2, workspace.Tabs.Count);
        Assert.Same(second.Shell, workspace.ActiveShell);
        var office = second.Shell.Profiles[0].Profile;
        await store.SaveAsync(office with { DisplayName = "Lab" }, office.UpdatedAtUtc);
        workspace.Activate(workspace.Tabs[0]);
        Assert.Same(vm, workspace.ActiveShell);
        // The first tab refreshes asynchronously, so the test waits for the rename instead of
        // asserting it at once.
        await Until(() => vm.Profiles.Single().Profile.DisplayName == "Lab");
        Assert.True(await workspace.CloseTabAsync(second));
        Assert.Same(vm, Assert.Single(workspace.Tabs).Shell);
        // The last remaining tab cannot be closed. CloseTabAsync answers false and the tab stays.
        Assert.False(await workspace.CloseTabAsync(workspace.Tabs[0]));
    }

    [Fact]
    public async Task FromAFullScreenSessionTheSavedConnectionsWindowOpensAProfileInAFullScreenTab()
    {
        await store.SaveAsync(Profile("Office", "office.example.com"));
        await store.SaveAsync(Profile("Lab", "lab.example.com"));
        var opened = new Surface();
        // `opened` serves only the tabs that the factory creates, separately from `surface`. That
        // lets the test tell which shell made the second connection.
        var workspace = new WorkspaceViewModel(() => new ShellViewModel(store, sessionSurface: opened, uiDispatcher: new InlineUi()) { DisposesStores = false },
            await StartAsync());
        vm.ConnectProfileCommand.Execute(vm.Profiles.Single(p => p.DisplayName == "Office"));
        await Until(() => surface.Connected.Count == 1 && !vm.IsBusy);
        surface.Raise(PlatformSessionEventKind.LoginCompleted);
        vm.ToggleFullScreenCommand.Execute(null);
        await Until(() => vm.IsFullScreen);
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        vm.ToggleSessionNavigationCommand.Execute(null);
        Assert.True(vm.IsSessionNavigationVisible);
        Assert.Contains(nameof(vm.IsSessionNavigationVisible), raised);

        // The first shell already has a session, so connecting another profile opens a new active
        // tab instead of replacing that session.
        vm.ConnectProfileCommand.Execute(vm.Profiles.Single(p => p.DisplayName == "Lab"));
        var tab = workspace.ActiveShell;
        Assert.NotSame(vm, tab);
        // The new tab only holds full screen while connecting. It becomes full screen once its own
        // login completes.
        Assert.True(tab.IsFullScreenHeldForConnect);
        await Until(() => opened.Connected.Count == 1 && !tab.IsBusy);
        opened.Raise(PlatformSessionEventKind.LoginCompleted);
        await Until(() => tab.IsFullScreen);
        // Both sessions have written their history before the store's folder goes.
        await Until(() => Stored().Result.All(p => p.RecentConnection is not null));
    }

    private sealed class Files : IProfileFilePicker
    {
        public RdpFileSelection? Open;
        public List<(string Name, string Content)> Saved { get; } = [];
        public Task<RdpFileSelection?> OpenRdpFileAsync(CancellationToken cancellationToken) => Task.FromResult(Open);
        public Task<bool> SaveRdpFileAsync(string suggestedFileName, string content, CancellationToken cancellationToken) => Save(suggestedFileName, content);
        public Task<bool> SaveDiagnosticReportAsync(string suggestedFileName, string content, CancellationToken cancellationToken) => Save(suggestedFileName, content);

        private Task<bool> Save(string name, string content)
        {
            lock (Saved) Saved.Add((name, content));
            return Task.FromResult(true);
        }
    }
}
