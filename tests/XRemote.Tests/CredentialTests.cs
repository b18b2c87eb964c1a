/*
 * Drives ShellViewModel through its commands with the real Windows credential, monitor and drive
 * classes behind it. Each test waits with Until for the effects to reach the session surface, the
 * profile store and the fake credential store. StartAsync must run after a test saves its
 * profiles, because InitializeAsync loads them into vm.Profiles. The test's own vault and the
 * prompt's vault share one CredStore, so a secret written by Store is visible to the view model
 * and the reverse. The dialog double answers alice / pw1, and that pair is what later assertions
 * read back.
 */
using System.Runtime.InteropServices;
using System.Text;
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.App.ViewModels;
using XRemote.Core;
using XRemote.Windows;
using XRemote.Windows.Credentials;
using XRemote.Windows.Displays;

namespace XRemote.Tests;

/// <summary>
/// Credentials, monitors and drives through ShellViewModel and the Windows classes behind the App's
/// ports; only the native seams (Credential Manager, credential dialog, display enumeration, drive
/// roots) and the session surface are doubles.
/// </summary>
public sealed class CredentialTests : ShellFixture
{
    /// <summary>
    /// One CredStore per test backs every vault. Its Items dictionary is what the tests count.
    /// </summary>
    private readonly CredStore native = new();
    private readonly Dialog dialog = new();
    private readonly Surface surface = new();
    private readonly Confirm confirm = new();
    private readonly CredentialManagerVault vault;

    /// <summary>
    /// The vault is built here because it needs the native double field.
    /// </summary>
    public CredentialTests() => vault = new CredentialManagerVault(native);

    private async Task StartAsync(IMonitorInventory? monitors = null, ILocalDriveInventory? drives = null)
    {
        // Both prompt layers use the same vault, so a password entered in the dialog lands in the
        // CredStore the assertions read. A null inventory passes no monitors or drives to the view
        // model.
        vm = new ShellViewModel(store, sessionSurface: surface, confirmation: confirm, uiDispatcher: new InlineUi(),
            credentialPrompt: new WindowsPlatformCredentialPrompt(vault, new CredUiCredentialPrompt(dialog, vault)),
            monitorInventory: monitors, localDriveInventory: drives) { DisposesStores = false };
        await vm.InitializeAsync();
    }

    /// <summary>
    /// Reads from the store, not from the view model, to see what was actually saved.
    /// </summary>
    private async Task<ConnectionProfile> Stored(string name) => (await store.ListAsync()).Value!.Single(p => p.DisplayName == name);

    private void Edit(string name)
    {
        // The edit, delete and reset commands act on SelectedProfile, so the selection must be set
        // before the command runs.
        vm.SelectedProfile = vm.Profiles.Single(p => p.DisplayName == name);
        vm.EditProfileCommand.Execute(null);
    }

    /// <summary>
    /// Writes a secret for user 'bob' through the real vault and returns the target, so a test can
    /// put it on a profile as its reference.
    /// </summary>
    private string Store(string target, uint type, string password)
    {
        using var secret = TransientSecretBuffer.Copy(password.AsSpan());
        Assert.True(vault.Write(target, type, "bob", secret, 2).IsSuccess);
        return target;
    }

    private static string Text(ITransientSecret secret)
    {
        var text = string.Empty;
        // Secrets are UTF-16 bytes, which is the encoding the dialog double uses when it writes
        // characters.
        secret.UseBytes(bytes => text = Encoding.Unicode.GetString(bytes));
        return text;
    }

    [Fact]
    public async Task ConnectThatNeedsAPasswordStoresItAndTheProfileKeepsOnlyTheReference()
    {
        await store.SaveAsync(Profile("Office", "office.example.com"));
        await store.SaveAsync(Profile("Lab", "lab.example.com") with { UserNameHint = "alice" });
        await StartAsync();

        // Office has no stored credential, so connecting opens the dialog. The user name and a new
        // host reference are saved on the profile before the surface is called.
        vm.ConnectProfileCommand.Execute(vm.Profiles.Single(p => p.DisplayName == "Office"));
        await Until(() => surface.Connected.Count == 1);

        var saved = await Stored("Office");
        Assert.Equal("alice", saved.UserNameHint);
        // The surface receives only the reference, and the target it names belongs to this profile
        // as a host credential.
        Assert.Equal(saved.CredentialReference, surface.Connected[0].CredentialReference);
        var target = CredentialTarget.Parse(saved.CredentialReference!);
        Assert.Equal((saved.ProfileId, CredentialKind.Host), (target.ProfileId, target.Kind));
        // The session surface hands this secret to the engine (UseAutoLogonSecret).
        using var secret = await vault.AcquireAsync(target, default);
        Assert.Equal("pw1", Text(secret));
        // The password is in the vault but not in profiles.json.
        Assert.DoesNotContain("pw1", File.ReadAllText(Path.Combine(directory, "profiles.json")));

        // The dialog opens with the profile's user name, and empty for a profile without one.
        await Until(() => !vm.IsBusy);
        // The first session must end before the second connect starts.
        surface.Raise(PlatformSessionEventKind.Disconnected);
        vm.ConnectProfileCommand.Execute(vm.Profiles.Single(p => p.DisplayName == "Lab"));
        await Until(() => surface.Connected.Count == 2);
        // The first dialog opened with no input buffer. The second was packed with Lab's 'alice'.
        Assert.Equal([null, "alice"], dialog.Shown);
    }

    [Fact]
    public async Task DeleteKeepsASharedCredentialAndResetClearsXRemoteAndWindowsEntries()
    {
        // A and B share one generic entry, b.example.com also has a domain-password termsrv entry,
        // and C has its own entry: three entries in total.
        var shared = Store(CredentialTarget.Host(Guid.NewGuid()).Value, CredentialManagerVault.GenericType, "pw");
        Store(CredentialManagerVault.TermsrvTarget("b.example.com"), CredentialManagerVault.DomainPasswordType, "pw");
        await store.SaveAsync(Profile("A", "a.example.com", shared));
        await store.SaveAsync(Profile("B", "b.example.com", shared));
        await store.SaveAsync(Profile("C", "c.example.com", Store(CredentialTarget.Host(Guid.NewGuid()).Value, CredentialManagerVault.GenericType, "pw")));
        await StartAsync();
        // Confirmation requests are answered yes for delete and reset.
        confirm.Answer = true;

        // Deleting a profile deletes the credential that only it used, and its form keeps no reference to it.
        Edit("C");
        vm.DeleteProfileCommand.Execute(null);
        await Until(() => vm.Profiles.Count == 2 && !vm.IsBusy);
        // Only C's own entry is removed; the shared entry and the termsrv entry remain.
        Assert.Equal(2, native.Items.Count);
        Assert.Null(vm.Editor.CredentialReference);

        Edit("A");
        // Removing A's credential clears only A's reference. The entry stays because B still
        // refers to it.
        vm.DeleteCredentialCommand.Execute(null);
        await Until(() => Stored("A").Result.CredentialReference is null && !vm.IsBusy);
        Assert.Equal(2, native.Items.Count);

        Edit("B");
        // Reset removes both the shared entry and B's termsrv entry, and marks the profile so that
        // Windows manages the host credential. The state text checked is the one the view model
        // shows after a reset.
        vm.ResetSignInCommand.Execute(null);
        await Until(() => vm.ConnectionState == "로그인 정보 초기화됨" && !vm.IsBusy);
        Assert.True((await Stored("B")).WindowsManagesHostCredential);
        Assert.Empty(native.Items);
    }

    [Fact]
    public async Task RejectedStoredCredentialAsksAgainAndReconnects()
    {
        // The stored password is 'wrong'. Rejection is simulated by a Disconnected event carrying
        // AuthenticationFailed.
        var old = Store(CredentialTarget.Host(Guid.NewGuid()).Value, CredentialManagerVault.GenericType, "wrong");
        await store.SaveAsync(Profile("Office", "office.example.com", old));
        await StartAsync();

        vm.ConnectProfileCommand.Execute(vm.Profiles[0]);
        await Until(() => surface.Connected.Count == 1 && !vm.IsBusy);
        surface.Raise(PlatformSessionEventKind.Disconnected, FailureKind.AuthenticationFailed);
        // The view model prompts again and reconnects with a new reference, which it also saves on
        // the profile.
        await Until(() => surface.Connected.Count == 2);

        var fresh = surface.Connected[1].CredentialReference!;
        Assert.NotEqual(old, fresh);
        Assert.Equal(fresh, (await Stored("Office")).CredentialReference);
        // The old entry is removed, leaving one entry, and that entry holds the dialog's pw1.
        await Until(() => native.Items.Count == 1);
        using var secret = await vault.AcquireAsync(CredentialTarget.Parse(fresh), default);
        Assert.Equal("pw1", Text(secret));
    }

    [Fact]
    public async Task TouchingMonitorsSpanFullScreenAndANonTouchingSelectionIsRefused()
    {
        // Monitor 1 shares monitor 0's right edge at x 1920. Monitor 2 spans x -1280 to 0 and y
        // -2000 to -976, so it touches neither of them.
        var monitors = new WindowsMonitorInventory(new WindowsMonitorEnumerator(new Monitors(
            new(0, 0, 0, 1920, 1080, true, @"\\.\DISPLAY1"), new(1, 1920, 0, 3840, 1080, false, @"\\.\DISPLAY2"), new(2, -1280, -2000, 0, -976, false, @"\\.\DISPLAY3"))));
        var full = new DisplayOptions { FullScreen = true, UseAllMonitors = true };
        // Apart saves monitors 0 and 2, which do not touch. Office saves no list and uses all
        // monitors.
        await store.SaveAsync(Profile("Apart", "apart.example.com") with { Options = new ConnectionOptions { Display = full with { SelectedMonitors = [0, 2] } } });
        await store.SaveAsync(Profile("Office", "office.example.com") with { Options = new ConnectionOptions { Display = full } });
        await StartAsync(monitors);
        Assert.Equal([0, 1, 2], vm.AvailableMonitors.Select(m => m.Id));
        Assert.Equal(-976, vm.AvailableMonitors[2].Monitor.Bottom);

        Edit("Office");
        // With UseAllMonitors and no saved list, every monitor starts selected in the editor.
        Assert.All(vm.AvailableMonitors, m => Assert.True(m.IsSelected));
        // Clearing monitor 2 saves the list as ids 0 and 1.
        vm.AvailableMonitors[2].IsSelected = false;
        vm.SaveProfileCommand.Execute(null);
        await Until(() => Stored("Office").Result.Options.Display.SelectedMonitors.Count == 2 && !vm.IsBusy);
        vm.ConnectProfileCommand.Execute(vm.Profiles.Single(p => p.DisplayName == "Office"));
        await Until(() => surface.Connected.Count == 1 && !vm.IsBusy);
        // Monitors 0 and 1 touch, so the span is one rectangle covering both.
        Assert.Equal(new MonitorSelectionBounds(0, 0, 3840, 1080), vm.FullScreenSpanBounds);

        surface.Raise(PlatformSessionEventKind.Disconnected, FailureKind.RemoteDisconnected);
        vm.ConnectProfileCommand.Execute(vm.Profiles.Single(p => p.DisplayName == "Apart"));
        await Until(() => surface.Connected.Count == 2 && !vm.IsBusy);
        // Apart's monitors do not touch now, so no span is set and the notice says it connects on
        // a single screen.
        Assert.Null(vm.FullScreenSpanBounds);
        Assert.Equal("저장한 모니터들이 지금 서로 맞닿아 있지 않아 이 화면 하나로 연결합니다.", vm.NoticeMessage);
    }

    [Fact]
    public async Task InAFullScreenSpanAToggledMonitorIsAppliedByReconnectingAndTheLastOneStays()
    {
        var monitors = new WindowsMonitorInventory(new WindowsMonitorEnumerator(new Monitors(
            new(0, 0, 0, 1400, 900, true, @"\\.\DISPLAY1"), new(1, 1400, 0, 2800, 900, false, @"\\.\DISPLAY2"))));
        await store.SaveAsync(Profile("Office", "office.example.com", Store(CredentialTarget.Host(Guid.NewGuid()).Value, CredentialManagerVault.GenericType, "pw"))
            with { Options = new ConnectionOptions { Display = new DisplayOptions { FullScreen = true, UseAllMonitors = true } } });
        await StartAsync(monitors);
        var canToggle = new List<bool>();
        // Records each notification of CanToggleSessionMonitors so its last value after login can
        // be checked.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.CanToggleSessionMonitors)) canToggle.Add(vm.CanToggleSessionMonitors); };
        vm.ConnectProfileCommand.Execute(vm.Profiles[0]);
        await Until(() => surface.Connected.Count == 1 && !vm.IsBusy);
        surface.Raise(PlatformSessionEventKind.LoginCompleted);
        await Until(() => vm.IsFullScreen);

        Assert.True(canToggle.LastOrDefault());
        Assert.Equal([0, 1], vm.MonitorIdsForOverlay(0));
        // A successful toggle returns null, leaves a pending change and saves. Notices number
        // monitors from 1, so id 0 appears as 1.
        Assert.Null(vm.ToggleSessionMonitor(1, 0));
        Assert.True(vm.HasPendingMonitorChange);
        Assert.StartsWith("모니터 1 사용으로 저장했습니다.", vm.MonitorToggleNotice);
        // Turning off the last monitor left in use is refused with a message and changes nothing.
        Assert.Equal("원격에 쓸 모니터를 하나 이상 남겨야 합니다.", vm.ToggleSessionMonitor(0, 0));
        Assert.Equal([0], vm.MonitorIdsForOverlay(0));

        // The choice takes effect only on reconnect: applying it makes a second connect call with
        // monitor 0 alone.
        await vm.ApplyPendingMonitorsAsync();
        await Until(() => surface.Connected.Count == 2);
        Assert.Equal([0], surface.Connected[1].Options.Display.SelectedMonitors);
        Assert.Equal([0], (await Stored("Office")).Options.Display.SelectedMonitors);

        // A refused click in the one-monitor span records its ids; back in full screen on the other
        // monitor after 창 모드, the tiles start from that monitor, and with no span each click
        // starts from the monitor the window is on when it is clicked.
        await Until(() => !vm.IsBusy);
        surface.Raise(PlatformSessionEventKind.LoginCompleted);
        await Until(() => vm.IsFullScreen);
        Assert.Equal("원격에 쓸 모니터를 하나 이상 남겨야 합니다.", vm.ToggleSessionMonitor(0, 0));
        vm.ToggleFullScreenCommand.Execute(null);
        await Until(() => !vm.IsFullScreen);
        vm.ToggleFullScreenCommand.Execute(null);
        await Until(() => vm.IsFullScreen);
        Assert.Equal([1], vm.MonitorIdsForOverlay(1));
        Assert.Equal("원격에 쓸 모니터를 하나 이상 남겨야 합니다.", vm.ToggleSessionMonitor(1, 1));
        Assert.Equal("원격에 쓸 모니터를 하나 이상 남겨야 합니다.", vm.ToggleSessionMonitor(0, 0));
        // Clicked from the window on monitor 1, monitor 0 is added back, so ids 0 and 1 are saved.
        Assert.Null(vm.ToggleSessionMonitor(0, 1));
        Assert.StartsWith("모니터 1, 2 사용으로 저장했습니다.", vm.MonitorToggleNotice);
        await Until(() => Stored("Office").Result.Options.Display.SelectedMonitors.Count == 2);

        // A connection that is not saved reconnects on the monitors chosen for it.
        surface.Raise(PlatformSessionEventKind.Disconnected);
        // A command-line connection is not a saved profile, so a toggle only chooses monitors for
        // this connection. Its notice therefore differs from the saved one.
        await vm.ApplyStartupCommandAsync(MstscCommandLineParser.Parse(["/v:lab.example.com", "/f", "/multimon", "/prompt"]).Value!);
        vm.ConnectCommand.Execute(null);
        await Until(() => surface.Connected.Count == 3 && !vm.IsBusy);
        surface.Raise(PlatformSessionEventKind.LoginCompleted);
        await Until(() => vm.IsFullScreen);
        Assert.Null(vm.ToggleSessionMonitor(1, 0));
        Assert.StartsWith("모니터 1을(를) 골랐습니다.", vm.MonitorToggleNotice);
        // The unsaved choice is still applied by reconnecting, now with monitor 0 only.
        await vm.ApplyPendingMonitorsAsync();
        await Until(() => surface.Connected.Count == 4);
        Assert.Equal([0], surface.Connected[3].Options.Display.SelectedMonitors);
    }

    [Fact]
    public async Task DriveRootsAreListedAndASelectionIsSaved()
    {
        await store.SaveAsync(Profile("Office", "office.example.com"));
        // '/' is not a drive root and is left out of the list.
        await StartAsync(drives: new WindowsLocalDriveInventory(() => [@"C:\", @"D:\", "/"]));
        Assert.Equal([@"C:\", @"D:\"], vm.AvailableDrives.Select(d => d.Root));

        Edit("Office");
        // Selecting D:\ and saving stores exactly one selected drive.
        vm.AvailableDrives[1].IsSelected = true;
        vm.SaveProfileCommand.Execute(null);
        await Until(() => Stored("Office").Result.Options.Redirection.SelectedDrives.Count == 1);
        Assert.Equal(@"D:\", Assert.Single((await Stored("Office")).Options.Redirection.SelectedDrives));
    }

    /// <summary>Credential Manager: entries by target and type, read back as one CREDENTIALW.</summary>
    private sealed class CredStore : ICredentialNativeApi
    {
        /// <summary>
        /// Keyed by target and type, so the same target stored under two types counts as two
        /// entries.
        /// </summary>
        public readonly Dictionary<(string Target, uint Type), (string User, byte[] Blob)> Items = [];

        public bool Write(ref NativeCredential credential, uint flags)
        {
            // The blob is copied out of the caller's memory, so the caller can free its buffer
            // after Write returns.
            var blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            lock (Items) Items[(Marshal.PtrToStringUni(credential.TargetName)!, credential.Type)] = (Marshal.PtrToStringUni(credential.UserName)!, blob);
            return true;
        }

        public bool Read(string target, uint type, uint flags, out nint credential)
        {
            credential = 0;
            (string User, byte[] Blob) item;
            // An absent entry returns false and leaves credential at zero.
            lock (Items) if (!Items.TryGetValue((target, type), out item)) return false;
            // The blob, the user name string and the structure are allocated separately. Free
            // releases all three, so every successful Read must be paired with Free.
            var blob = Marshal.AllocHGlobal(item.Blob.Length);
            Marshal.Copy(item.Blob, 0, blob, item.Blob.Length);
            credential = Marshal.AllocHGlobal(Marshal.SizeOf<NativeCredential>());
            Marshal.StructureToPtr(new NativeCredential { Type = type, UserName = Marshal.StringToHGlobalUni(item.User), CredentialBlob = blob, CredentialBlobSize = (uint)item.Blob.Length }, credential, false);
            return true;
        }

        public bool Delete(string target, uint type, uint flags) { lock (Items) return Items.Remove((target, type)); }

        public void Free(nint buffer)
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(buffer);
            Marshal.FreeHGlobal(credential.UserName);
            Marshal.FreeHGlobal(credential.CredentialBlob);
            Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// The same fixed error code is returned after any failed call.
        /// </summary>
        public int GetLastError() => 1168;
    }

    /// <summary>
    /// The credential dialog: notes the user name it opens with (packed as a plain string), answers
    /// alice / pw1, unpacked the way credui sizes its buffers.
    /// </summary>
    private sealed class Dialog : ICredentialPromptNativeApi
    {
        public readonly List<string?> Shown = [];

        public bool Pack(uint flags, string userName, string password, nint packedCredentials, ref uint packedSize)
        {
            // Reports the size needed in bytes, UTF-16 characters plus a terminator, for example
            // (5 + 1) * 2 = 12 for 'alice'. It writes only when a buffer of that size is given, so
            // a first call with no buffer learns the size.
            var fits = packedCredentials != 0 && packedSize >= (userName.Length + 1) * 2;
            packedSize = (uint)(userName.Length + 1) * 2;
            if (fits) Marshal.Copy((userName + "\0").ToCharArray(), 0, packedCredentials, userName.Length + 1);
            return fits;
        }

        public int Prompt(ref NativeCredUiInfo info, uint authenticationError, ref uint authenticationPackage, nint inputBuffer, uint inputSize, out nint outputBuffer, out uint outputSize, ref bool save, uint flags)
        {
            // A zero input buffer means the dialog opened with no user name.
            Shown.Add(inputBuffer == 0 ? null : Marshal.PtrToStringUni(inputBuffer));
            // The returned buffer only has to exist; Unpack does not read its contents.
            outputBuffer = Marshal.AllocHGlobal(4);
            outputSize = 4;
            return 0;
        }

        public bool Unpack(uint flags, nint authenticationBuffer, uint authenticationBufferSize, nint userName, ref uint userNameLength, nint domain, ref uint domainLength, nint password, ref uint passwordLength)
        {
            // Reports 6, 1 and 4 characters for user, domain and password, counting terminators as
            // in 'alice\0'. It fails until the caller's lengths fit, matching the two-pass size
            // query.
            var fits = userName != 0 && userNameLength >= 6 && passwordLength >= 4;
            (userNameLength, domainLength, passwordLength) = (6, 1, 4);
            if (!fits) return false;
            Marshal.Copy("alice\0".ToCharArray(), 0, userName, 6);
            Marshal.Copy("\0".ToCharArray(), 0, domain, 1);
            Marshal.Copy("pw1\0".ToCharArray(), 0, password, 4);
            return true;
        }

        public void Free(nint buffer) => Marshal.FreeHGlobal(buffer);
        public int GetLastError() => 122;
    }

    private sealed class Monitors(params WindowsMonitorSnapshot[] monitors) : IWindowsMonitorSource
    {
        /// <summary>
        /// Returns the snapshots given to the constructor, in the order given.
        /// </summary>
        public IReadOnlyList<WindowsMonitorSnapshot> Enumerate() => monitors;
    }
}
