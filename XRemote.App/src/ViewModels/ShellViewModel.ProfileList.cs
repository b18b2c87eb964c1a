/*
 * Turns editor input into a validated connection profile, keeps the in-memory profile list with
 * its filtered and sorted view, and maintains a capped list of recently used computers. Build
 * checks the editor in a fixed order and stops at the first failure, while FirstValidationTarget
 * picks a settings tab and field to focus for many of the same problems. The full list `all` is
 * the source of truth; Filter rebuilds `Profiles` from it under profilesGate and keeps the
 * previous selection by profile id. Recent computers are seeded, moved to the front or removed,
 * then copied into RecentEndpoints and scheduled for a draft save. Connect paths end in
 * ConnectCoreAsync, and a failed stored credential can lead to a new prompt and a reconnect.
 */
using System.ComponentModel;
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.Core;

namespace XRemote.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns Invalid with a user-facing message at the first failed check, so later checks never
    /// run on bad input. On success it fills every option group from the editor. With
    /// generateDisplayName set, a blank display name falls back to the endpoint host instead of
    /// failing, which is how EditorBuildsForConnect accepts unnamed connections.
    /// </summary>
    private static Result<ConnectionProfile> Build(ProfileEditorViewModel e, bool generateDisplayName = false)
    {
        // The endpoint is parsed first because its host is the display-name fallback, and the
        // parser's own message is returned unchanged on failure.
        var endpoint = RdpEndpointParser.Parse(ProfileEditorViewModel.AsRdpUri(e.Endpoint));
        if (!endpoint.IsSuccess) return Invalid(endpoint.Message);
        var display = e.DisplayName.Trim();
        if (display.Length == 0)
        {
            if (!generateDisplayName) return Invalid("표시 이름을 입력하세요.");
            display = endpoint.Value.Host;
        }
        // Width and height are accepted from 200 to 16384 inclusive, so 199 fails and 16384
        // passes; colour depth must be exactly 15, 16, 24 or 32.
        if (e.Width is < 200 or > 16384 || e.Height is < 200 or > 16384 || e.ColorDepth is not (15 or 16 or 24 or 32))
            return Invalid("화면 설정 값이 지원 범위를 벗어났습니다.");
        if (e.SpanMonitors && e.UseAllMonitors) return Invalid("Span과 모든 모니터 사용은 동시에 선택할 수 없습니다.");
        if (e.RemoteCredentialGuard && e.RestrictedAdmin) return Invalid("보안 모드는 동시에 선택할 수 없습니다.");
        // Fails if the monitor list cannot be parsed, or if it names any monitor while
        // UseAllMonitors is off; an empty list is accepted either way.
        if (!MonitorIds(e.SelectedMonitors, out var monitors) || (monitors.Count > 0 && !e.UseAllMonitors)) return Invalid("선택 모니터 설정이 올바르지 않습니다.");
        if (!DeviceNames(e.SelectedDevices, out var devices) || !DeviceNames(e.Cameras, out var cameras) || !DeviceNames(e.UsbDevices, out var usb)) return Invalid("장치 목록이 올바르지 않습니다.");
        // When all drives are redirected, the individual drive list must be empty; a parse failure
        // of that list also lands here.
        if (!DriveRoots(e.SelectedDrives, out var drives) || (e.Drives && drives.Count > 0)) return Invalid("전체 드라이브와 개별 드라이브는 동시에 선택할 수 없습니다. 개별 드라이브는 C:\\ 형식으로 입력하세요.");
        if (!VirtualChannels(e.VirtualChannels, out var virtualChannels)) return Invalid("가상 채널 이름은 중복 없이 1~7자의 영문자여야 합니다.");
        GatewayOptions? gateway = null;
        // With the gateway disabled, Options.Gateway stays null.
        if (e.GatewayEnabled)
        {
            RdpEndpoint? gatewayEndpoint = null;
            if (!e.GatewayAutoDetect)
            {
                var parsed = RdpEndpointParser.Parse(ProfileEditorViewModel.AsRdpUri(e.GatewayEndpoint));
                if (!parsed.IsSuccess) return Invalid("Gateway 주소가 올바르지 않습니다.");
                gatewayEndpoint = parsed.Value;
            }
            // With auto-detect on, no gateway endpoint is parsed, the user hint and credential
            // reference are cleared, bypass and prompt-once are forced off, and the credential
            // source is forced to UseRemoteSession, whatever the editor holds.
            gateway = new GatewayOptions
            {
                Endpoint = gatewayEndpoint,
                AutoDetect = e.GatewayAutoDetect,
                UserNameHint = e.GatewayAutoDetect ? null : TrimToNull(e.GatewayUserNameHint),
                CredentialReference = e.GatewayAutoDetect ? null : e.GatewayCredentialReference,
                BypassForLocalAddresses = !e.GatewayAutoDetect && e.GatewayBypassLocal,
                AuthenticationMethod = e.GatewayAuthentication,
                CredentialSource = e.GatewayAutoDetect ? GatewayCredentialSource.UseRemoteSession : e.GatewayCredentialSource,
                PromptCredentialOnce = !e.GatewayAutoDetect && e.GatewayPromptOnce,
            };
        }
        // RemoteApp needs a non-blank program and a command-line setting of 0, 1 or 2; these are
        // checked only when RemoteApp is enabled.
        if (e.RemoteAppEnabled
            && (string.IsNullOrWhiteSpace(e.RemoteAppProgram)
                || e.RemoteAppCommandLineSetting is < 0 or > 2))
            return Invalid("RemoteApp 프로그램 또는 명령줄 설정이 올바르지 않습니다.");

        // A new profile gets a fresh GUID, and every build stamps UpdatedAtUtc with the current
        // time. WindowsManagesHostCredential can only be true when no stored credential reference
        // is set.
        var profile = new ConnectionProfile
        {
            ProfileId = e.ProfileId ?? Guid.NewGuid(),
            DisplayName = display,
            Endpoint = endpoint.Value,
            UserNameHint = TrimToNull(e.UserNameHint),
            CredentialReference = e.CredentialReference,
            WindowsManagesHostCredential = e.CredentialReference is null && e.WindowsManagesHostCredential,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            Options = new ConnectionOptions
            {
                Display = new DisplayOptions
                {
                    Width = e.Width, Height = e.Height, ColorDepth = e.ColorDepth, FullScreen = e.FullScreen,
                    UseAllMonitors = e.UseAllMonitors, SpanMonitors = e.SpanMonitors, SelectedMonitors = monitors,
                    SingleMonitorInWindowedMode = e.SingleMonitorInWindowedMode, MaximizeToCurrentDisplays = e.MaximizeToCurrentDisplays,
                    KeyboardHook = e.KeyboardHook, DynamicResolution = e.DynamicResolution,
                },
                Redirection = new RedirectionOptions
                {
                    Clipboard = e.Clipboard, AudioPlaybackMode = e.AudioPlaybackMode, AudioCaptureMode = e.AudioCaptureMode,
                    Printers = e.Printers, SmartCards = e.SmartCards, Drives = e.Drives, RedirectDynamicDrives = e.RedirectDynamicDrives,
                    SelectedDrives = drives, ComPorts = e.ComPorts, Location = e.Location,
                    SupportedPlugAndPlayDevices = e.PlugAndPlayDevices, RedirectDynamicDevices = e.RedirectDynamicDevices,
                    SelectedDevices = devices, Cameras = cameras, EncodeRedirectedVideo = e.EncodeRedirectedVideo,
                    VideoCaptureEncodingQuality = e.VideoCaptureEncodingQuality, UsbDevices = usb, WebAuthn = e.WebAuthn,
                    VirtualChannels = virtualChannels,
                },
                Experience = new ExperienceOptions
                {
                    ConnectionType = e.ConnectionType, DetectBandwidthAutomatically = e.DetectBandwidthAutomatically,
                    Compression = e.Compression, DesktopWallpaper = e.DesktopWallpaper, FontSmoothing = e.FontSmoothing,
                    DesktopComposition = e.DesktopComposition,
                    ShowWindowContentsWhileDragging = e.ShowWindowContentsWhileDragging, MenuAnimations = e.MenuAnimations,
                    VisualStyles = e.VisualStyles, CursorSettings = e.CursorSettings,
                    PersistentBitmapCache = e.PersistentBitmapCache, EfficientVideoPlayback = e.EfficientVideoPlayback,
                },
                Session = new SessionOptions
                {
                    AdministrativeSession = e.AdministrativeSession, PublicMode = e.PublicMode,
                    DisableConnectionSharing = e.DisableConnectionSharing, AutoReconnect = e.AutoReconnect,
                    StartProgram = TrimToNull(e.StartProgram), WorkingDirectory = TrimToNull(e.WorkingDirectory),
                    ShowConnectionBar = e.ShowConnectionBar, PinConnectionBar = e.PinConnectionBar,
                    ShowConnectionBarMinimizeButton = e.ShowConnectionBarMinimizeButton,
                    ShowConnectionBarRestoreButton = e.ShowConnectionBarRestoreButton,
                    ShowConnectionBarPinButton = e.ShowConnectionBarPinButton,
                    EnableWindowsKey = e.EnableWindowsKey,
                },
                Gateway = gateway,
                Security = new SecurityOptions
                {
                    Domain = TrimToNull(e.Domain), EnableRdsAadAuthentication = e.EnableRdsAadAuthentication,
                    KdcProxyName = TrimToNull(e.KdcProxyName), RequireNetworkLevelAuthentication = e.RequireNla,
                    EnableRemoteCredentialGuard = e.RemoteCredentialGuard, EnableRestrictedAdmin = e.RestrictedAdmin,
                    PromptForCredentials = e.PromptForCredentials, AutoLogonWithoutNla = e.AutoLogonWithoutNla,
                    ServerAuthenticationFailure = e.ServerAuthenticationFailure,
                },
                RemoteApplication = !e.RemoteAppEnabled ? null : new RemoteApplicationOptions
                {
                    Program = e.RemoteAppProgram.Trim(), Name = TrimToNull(e.RemoteAppName), Icon = TrimToNull(e.RemoteAppIcon),
                    File = TrimToNull(e.RemoteAppFile), Guid = TrimToNull(e.RemoteAppGuid), CommandLine = TrimToNull(e.RemoteAppCommandLine),
                    CommandLineSetting = e.RemoteAppCommandLineSetting,
                },
            },
        };
        return Result<ConnectionProfile>.Success(profile);
    }

    /// <summary>
    /// Switches to the tab of the first problem and publishes the field to focus. The version is
    /// bumped on every call, so listeners see a changed value even when the same target is
    /// requested twice in a row.
    /// </summary>
    private void RequestValidationFocus(ProfileEditorViewModel editor)
    {
        var target = FirstValidationTarget(editor);
        SelectedSettingsTabIndex = target.Tab;
        validationFocusTarget = target.Target;
        validationFocusVersion++;
        OnPropertyChanged(nameof(ValidationFocusTarget));
        OnPropertyChanged(nameof(ValidationFocusVersion));
    }

    /// <summary>
    /// Checks run in tab order (0, 1, 2, 4, 5, 6), and the first match wins. When nothing matches,
    /// it falls back to the address field on the first tab.
    /// </summary>
    private static (int Tab, string Target) FirstValidationTarget(ProfileEditorViewModel editor)
    {
        if (string.IsNullOrWhiteSpace(editor.DisplayName)) return (0, "프로필 표시 이름");
        if (!RdpEndpointParser.Parse(ProfileEditorViewModel.AsRdpUri(editor.Endpoint)).IsSuccess) return (0, "원격 컴퓨터 주소");
        if (editor.WidthError is not null) return (1, "데스크톱 너비");
        if (editor.HeightError is not null) return (1, "데스크톱 높이");
        if (editor.CamerasError is not null) return (2, "리디렉션 카메라 목록");
        if (editor.UsbDevicesError is not null) return (2, "저수준 USB 리디렉션 정책");
        if (editor.VirtualChannelsError is not null) return (2, "정적 가상 채널 목록");
        if (editor.GatewayEndpointError is not null) return (4, "Gateway 서버 이름");
        if (editor.SecurityModeError is not null) return (5, "Remote Credential Guard");
        if (editor.KdcProxyNameError is not null) return (5, "KDC Proxy 서버 이름");
        if (editor.RemoteAppProgramError is not null) return (6, "RemoteApp 프로그램");
        if (editor.RemoteAppCommandLineSettingError is not null) return (6, "RemoteApp 명령줄 정책");
        return (0, "원격 컴퓨터 주소");
    }

    private void Load(Result<IReadOnlyList<ConnectionProfile>> r)
    {
        // Reentrant use is fine because C# lock is a Monitor: LoadCore calls Filter, which takes
        // the same lock again on the same thread.
        lock (profilesGate) LoadCore(r);
    }

    private void LoadCore(Result<IReadOnlyList<ConnectionProfile>> r)
    {
        all.Clear();
        // On failure, `all` is already cleared, and the visible list is emptied too, so no stale
        // profiles remain.
        if (!r.IsSuccess) { Profiles.Clear(); ValidationMessage = r.Message; ConnectionState = "프로필 불러오기 실패"; return; }
        all.AddRange(r.Value);
        Filter();
        // The state text depends on the filtered count, so an active search or RecentOnly filter
        // can show the no-profiles text even when profiles exist.
        ConnectionState = Profiles.Count == 0 ? "저장된 프로필 없음" : "연결 안 됨";
    }

    private void Filter()
    {
        lock (profilesGate) FilterCore();
    }

    private void FilterCore()
    {
        // Captured before Profiles is cleared so the same profile can be reselected after the list
        // is rebuilt with new item instances.
        var selectedId = SelectedProfile?.Profile.ProfileId;
        Profiles.Clear();
        var query = SearchText.Trim();
        // With RecentOnly set, only profiles with a recorded attempt pass. A trimmed empty query
        // matches everything; otherwise it matches, case-insensitively, the display name,
        // canonical URI or user hint, and a null hint counts as no match.
        IEnumerable<ConnectionProfile> matches = all.Where(p => (!RecentOnly || p.RecentConnection is not null) &&
            (query.Length == 0 || p.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             p.Endpoint.CanonicalUri.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             (p.UserNameHint?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)));
        // Recent mode puts the newest attempt first and treats never-attempted profiles as
        // MinValue, so they sort last, with ties ordered by name ignoring case. Otherwise the
        // order is by name only.
        matches = SortMode == ProfileSortMode.Recent
            ? matches.OrderByDescending(p => p.RecentConnection?.AttemptedAtUtc ?? DateTimeOffset.MinValue).ThenBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase)
            : matches.OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase);
        // Connection badges come from the last set passed to SetConnectedEndpoints, matched by
        // canonical URI.
        foreach (var p in matches) Profiles.Add(new ProfileItemViewModel(p) { IsConnected = connectedEndpoints.Contains(p.Endpoint.CanonicalUri) });
        // Falls back to the first item when the old selection was filtered out, and to null when
        // the list is empty.
        SelectedProfile = Profiles.FirstOrDefault(x => x.Profile.ProfileId == selectedId) ?? Profiles.FirstOrDefault();

        RefreshRecentEndpoints();
    }
    /// <summary>
    /// Copies into a new collection each time, so RecentEndpoints is replaced rather than mutated.
    /// </summary>
    private void RefreshRecentEndpoints() { RecentEndpoints = [.. recentComputers]; }

    /// <summary>
    /// Restored entries win whenever there are any. Otherwise, candidates come from non-public-mode
    /// profiles, newest attempt first, then newest update. Blank entries and case-insensitive
    /// duplicates are skipped, and filling stops at MaxRecentEndpoints. If still empty, the last
    /// typed endpoint is added when it parses.
    /// </summary>
    private void SeedRecentComputers(IReadOnlyList<string> restored, string? lastEndpointInput = null)
    {
        recentComputers.Clear();
        IReadOnlyList<string> candidates = restored.Count > 0
            ? restored
            : all.Where(x => !x.Options.Session.PublicMode)
                .OrderByDescending(x => x.RecentConnection?.AttemptedAtUtc ?? DateTimeOffset.MinValue)
                .ThenByDescending(x => x.UpdatedAtUtc)
                .Select(x => new ProfileItemViewModel(x).Endpoint).ToArray();
        foreach (var endpoint in candidates)
        {
            if (string.IsNullOrWhiteSpace(endpoint) || recentComputers.Contains(endpoint, StringComparer.OrdinalIgnoreCase)) continue;
            recentComputers.Add(endpoint);
            if (recentComputers.Count == ConnectionDraft.MaxRecentEndpoints) break;
        }
        if (recentComputers.Count == 0 && NormalizedEndpoint(lastEndpointInput) is { } last) recentComputers.Add(last);
        RefreshRecentEndpoints();
    }

    private static string? NormalizedEndpoint(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        var parsed = RdpEndpointParser.Parse(ProfileEditorViewModel.AsRdpUri(input.Trim()));
        if (!parsed.IsSuccess) return null;
        var uri = parsed.Value.CanonicalUri;
        return uri.StartsWith("rdp://", StringComparison.OrdinalIgnoreCase) ? uri[6..] : uri;
    }

    /// <summary>
    /// Public-mode profiles are never recorded. Otherwise the endpoint moves to the front. For
    /// example, with a maximum of 3, [a, b, c] plus b gives [b, a, c], and plus d gives [d, a, b,
    /// c], which is trimmed to [d, a, b].
    /// </summary>
    private void RememberRecentComputer(ConnectionProfile profile)
    {
        if (profile.Options.Session.PublicMode) return;
        var endpoint = new ProfileItemViewModel(profile).Endpoint;
        if (string.IsNullOrWhiteSpace(endpoint)) return;
        recentComputers.RemoveAll(existing => string.Equals(existing, endpoint, StringComparison.OrdinalIgnoreCase));
        recentComputers.Insert(0, endpoint);
        if (recentComputers.Count > ConnectionDraft.MaxRecentEndpoints)
            recentComputers.RemoveRange(ConnectionDraft.MaxRecentEndpoints, recentComputers.Count - ConnectionDraft.MaxRecentEndpoints);
        RefreshRecentEndpoints();
        ScheduleDraftSave();
    }


    /// <summary>
    /// The prompt is cancelled with the view model's lifetime token.
    /// </summary>
    public Task<bool> ConfirmCloseAllSessionsAsync(int count) =>
        confirmation.ConfirmAsync("원격 세션 종료", $"열린 원격 세션 {count}개를 모두 정상 종료하고 창을 닫으시겠습니까?", "모두 종료", lifetime.Token);
    public Action<ConnectionProfile>? OpenInNewTab { get; set; }
    public Func<ConnectionProfile, bool>? ActivateTabFor { get; set; }

    /// <summary>
    /// Exposed only while a session is active or pending, otherwise null.
    /// </summary>
    public string? SessionEndpointUri => IsSessionActive || IsConnectionPending ? sessionEndpointUri : null;
    /// <summary>
    /// Skips work when the set is unchanged. It stores the caller's set itself and updates only the
    /// items currently shown; items created later by FilterCore read the stored set.
    /// </summary>
    public void SetConnectedEndpoints(IReadOnlySet<string> endpoints)
    {
        if (connectedEndpoints.SetEquals(endpoints)) return;
        connectedEndpoints = endpoints;
        lock (profilesGate)
            foreach (var profile in Profiles) profile.IsConnected = endpoints.Contains(profile.Profile.Endpoint.CanonicalUri);
    }

    /// <summary>
    /// Looks the profile up in `all`, not the filtered list, so a profile hidden by the search can
    /// still connect. The selection is kept when the profile isn't visible, and the editor is
    /// replaced before connecting.
    /// </summary>
    public Task ConnectSavedProfileAsync(Guid profileId)
    {
        var profile = all.FirstOrDefault(p => p.ProfileId == profileId);
        if (profile is null)
        {
            ConnectionState = "저장된 연결을 찾을 수 없습니다";
            return Task.CompletedTask;
        }

        SelectedProfile = Profiles.FirstOrDefault(x => x.Profile.ProfileId == profileId) ?? SelectedProfile;
        Editor = ProfileEditorViewModel.From(profile);
        return ConnectCoreAsync(profile);
    }

    /// <summary>
    /// A no-op when already in the requested mode or when no session is active.
    /// </summary>
    public Task SetFullScreenAsync(bool target) =>
        IsFullScreen == target || !IsSessionActive ? Task.CompletedTask : ApplyFullScreenAsync(target);

    /// <summary>
    /// Fails silently on disposal, cancellation or a store error, unlike Load, which shows the
    /// message. The store is read on the thread pool, and list changes are marshalled to the UI.
    /// </summary>
    public async Task RefreshProfilesAsync()
    {
        if (disposed != 0) return;
        Result<IReadOnlyList<ConnectionProfile>> listed;
        try { listed = await Task.Run(() => store.ListAsync(lifetime.Token), lifetime.Token); }
        catch (OperationCanceledException) { return; }
        if (!listed.IsSuccess) return;
        await ui.InvokeAsync(() =>
        {
            // ConnectionState is left unchanged here, and Filter re-enters the lock already held.
            lock (profilesGate) { all.Clear(); all.AddRange(listed.Value); Filter(); }
            SyncEditorIdentityWithEndpoint();
            RaiseCompactCredentialState();
        });
    }
    /// <summary>
    /// Falls back from the live session title, to the trimmed editor name, to the trimmed endpoint,
    /// then to a fixed default. For example, a blank name with endpoint "host" gives "host".
    /// </summary>
    public string SessionTabTitle
    {
        get
        {
            if (IsSessionActive || IsConnectionPending) { var t = sessionTabTitle; if (!string.IsNullOrEmpty(t)) return t; }
            var name = Editor.DisplayName.Trim();
            if (name.Length > 0) return name;
            var endpoint = Editor.Endpoint.Trim();
            return endpoint.Length > 0 ? endpoint : "새 연결";
        }
    }
    /// <summary>
    /// Yields null when no session is active or pending, which SessionWindowTarget tests for.
    /// </summary>
    public string SessionHost => IsSessionActive || IsConnectionPending ? sessionHost : null!;
    /// <summary>
    /// Combines title and host only when they differ ignoring case: title "Work" with host "srv"
    /// gives "Work (srv)", while title "SRV" gives just "srv".
    /// </summary>
    public string? SessionWindowTarget
    {
        get
        {
            var host = SessionHost;
            if (string.IsNullOrEmpty(host)) return null;
            var title = sessionTabTitle;
            return !string.IsNullOrWhiteSpace(title) && !string.Equals(title, host, StringComparison.OrdinalIgnoreCase)
                ? $"{title} ({host})"
                : host;
        }
    }

    /// <summary>
    /// An existing tab for the profile is activated first. If this shell is busy, connecting or
    /// connected, the profile opens in a new tab. Otherwise it connects here without awaiting the
    /// task.
    /// </summary>
    private void ConnectProfile(object? parameter)
    {
        if (parameter is not ProfileItemViewModel item) return;
        if (ActivateTabFor?.Invoke(item.Profile) ?? false) return;
        if (IsBusy || IsConnectionPending || IsSessionActive)
        {
            OpenInNewTab?.Invoke(item.Profile);
            return;
        }

        SelectedProfile = Profiles.FirstOrDefault(x => x.Profile.ProfileId == item.Profile.ProfileId) ?? item;
        Editor = ProfileEditorViewModel.From(item.Profile);
        _ = ConnectCoreAsync(item.Profile);
    }

    /// <summary>
    /// Refresh and draft save happen only when at least one entry was actually removed.
    /// </summary>
    private void RemoveRecentEndpoint(object? parameter)
    {
        if (parameter is not string endpoint) return;
        if (recentComputers.RemoveAll(existing => string.Equals(existing, endpoint, StringComparison.OrdinalIgnoreCase)) == 0) return;
        RefreshRecentEndpoints();
        ScheduleDraftSave();
    }

    /// <summary>
    /// These three properties are raised together because they all follow the editor's credential
    /// state.
    /// </summary>
    private void RaiseCompactCredentialState()
    {
        OnPropertyChanged(nameof(CompactUserNameText));
        OnPropertyChanged(nameof(HasStoredCredential));
        OnPropertyChanged(nameof(HasNoStoredCredential));
    }

    /// <summary>
    /// Replaces the profile with the same id or appends it, then re-filters. The selection is moved
    /// to the rebuilt item for that id, or kept if it is filtered out.
    /// </summary>
    private void Upsert(ConnectionProfile p)
    {
        lock (profilesGate)
        {
            var i = all.FindIndex(x => x.ProfileId == p.ProfileId);
            if (i < 0) all.Add(p); else all[i] = p;
            Filter();
        }
        SelectedProfile = Profiles.FirstOrDefault(x => x.Profile.ProfileId == p.ProfileId) ?? SelectedProfile;
    }

    /// <summary>
    /// IsBusy is reset on the UI thread even when the action throws. Cancellation is swallowed only
    /// when the lifetime itself is cancelled; other exceptions propagate after the reset.
    /// </summary>
    private async Task BusyAsync(Func<Task> action)
    {
        IsBusy = true;
        try { await action(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        finally { await ui.InvokeAsync(() => IsBusy = false); }
    }
    /// <summary>
    /// With any editor input, connecting requires the editor to build, with a generated name
    /// allowed. Without input, a selected profile is enough.
    /// </summary>
    private bool CanConnect() => !IsBusy && !IsConnectionPending && !IsSessionActive && (!HasEditorConnectionInput() ? SelectedProfile is not null : EditorBuildsForConnect());
    /// <summary>
    /// The result is cached per editor instance and editorRevision, so Build runs again only after
    /// the editor is replaced or its revision changes.
    /// </summary>
    private bool EditorBuildsForConnect()
    {
        if (editorConnectValidity is { } cached && ReferenceEquals(cached.Editor, Editor) && cached.Revision == editorRevision)
            return cached.Valid;
        var valid = Build(Editor, generateDisplayName: true).IsSuccess;
        editorConnectValidity = (Editor, editorRevision, valid);
        return valid;
    }
    /// <summary>
    /// A non-null ProfileId counts as input even when every text field is blank.
    /// </summary>
    private bool HasEditorConnectionInput() =>
        Editor.ProfileId is not null
        || !string.IsNullOrWhiteSpace(Editor.DisplayName)
        || !string.IsNullOrWhiteSpace(Editor.Endpoint)
        || !string.IsNullOrWhiteSpace(Editor.UserNameHint);
    private bool HasSelection() => SelectedProfile is not null && !IsBusy;
    private static AsyncDelegateCommand Cmd(Func<Task> execute, Func<bool> can) => new(execute, can);

    /// <summary>
    /// A retry is offered only for an authentication failure before logon, not caused by the user
    /// disconnecting. The profile must have a non-empty stored credential reference, none of
    /// prompting, Remote Credential Guard or restricted admin enabled, credential support
    /// available, and still exist in `all`.
    /// </summary>
    private ConnectionProfile? ProfileToAskAgainForStoredCredential(PlatformSessionEvent value)
    {
        if (value.Failure != FailureKind.AuthenticationFailed || attemptLoggedIn || disconnectRequestedByUser) return null;
        var profile = attemptProfile;
        if (profile?.CredentialReference is not { Length: > 0 }) return null;
        var security = profile.Options.Security;
        if (security.PromptForCredentials || security.EnableRemoteCredentialGuard || security.EnableRestrictedAdmin) return null;
        if (!credentials.IsSupported || !all.Any(x => x.ProfileId == profile.ProfileId)) return null;
        return profile;
    }

    /// <summary>
    /// If the prompt returns no profile, the original failure is shown as an error report without
    /// awaiting the dialog; otherwise the returned profile is connected. credentialRetryPending is
    /// cleared in every outcome.
    /// </summary>
    private async Task AskAgainAndReconnectAsync(ConnectionProfile failed, PlatformSessionEvent failure)
    {
        try
        {
            var endpoint = new ProfileItemViewModel(failed).Endpoint;
            var fresh = await RequestCredentialCoreAsync(
                PlatformCredentialKind.Host,
                failed,
                $"{endpoint}에 저장된 자격 증명이 작동하지 않습니다. 새 자격 증명을 입력하십시오.");
            if (fresh is null)
            {
                await ui.InvokeAsync(() => _ = errors.ShowAsync(new ConnectionErrorReport(
                    failure.Message,
                    BuildConnectionErrorDetails(failure)),
                    lifetime.Token));
                return;
            }
            await ConnectCoreAsync(fresh);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        finally { credentialRetryPending = false; }
    }
}
