/*
 * Drives the shell's profile and startup workflows: the first load of profiles, draft, capability
 * report, drives and monitors, the capability list and its export, the diagnostic bundle export,
 * session close, startup and URI requests, and profile create, edit, copy, save, delete and RDP
 * import and export. These methods share state through Editor, SelectedProfile, the cached profile
 * list `all`, the imported-entry map `unknownRdpEntries` and the lifetime token. They report to
 * the user only through ConnectionState, ValidationMessage and NoticeMessage. Store-changing
 * operations run inside BusyAsync and reload the profile list after they finish.
 */
using System.ComponentModel;
using System.Windows.Input;
using XRemote.Abstractions;
using XRemote.App.Platform;
using XRemote.Core;
using XRemote.Core.Diagnostics;

namespace XRemote.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    public ICommand ToggleFullScreenCommand { get; }
    public ICommand ToggleSessionNavigationCommand { get; }
    public ICommand CancelOperationCommand { get; }
    public ICommand ExportCapabilityReportCommand { get; }
    public ICommand ExportDiagnosticBundleCommand { get; }
    public ICommand ToggleOptionsCommand { get; }
    public ICommand ToggleHelpCommand { get; }
    public ICommand ApplyCurrentDisplaySizeCommand { get; }

    /// <summary>
    /// Starts five loads at once: store, draft and capability report on the thread pool, drives and
    /// monitors directly. It waits for all of them, then applies every result in one UI-thread
    /// callback. If any load faults, WhenAll rethrows before the callback runs, so none of the
    /// results are applied.
    /// </summary>
    public Task InitializeAsync() => BusyAsync(async () =>
    {
        var profilesTask = Task.Run(() => store.ListAsync(lifetime.Token), lifetime.Token);
        var draftTask = Task.Run(() => draftStore.LoadAsync(lifetime.Token), lifetime.Token);
        // GetCapabilityReport is synchronous, so Task.Run keeps it off the calling thread; the
        // token only stops it from starting.
        var reportTask = Task.Run(surface.GetCapabilityReport, lifetime.Token);
        var drivesTask = localDrives.ListAsync(lifetime.Token);
        var monitorsTask = monitors.ListAsync(lifetime.Token);
        await Task.WhenAll(profilesTask, draftTask, reportTask, drivesTask, monitorsTask);
        await ui.InvokeAsync(() =>
        {
            Load(profilesTask.Result);
            capabilityReport = reportTask.Result;
            var draft = draftTask.Result.IsSuccess ? draftTask.Result.Value : null;
            // Recent computers are seeded even when draft restore is skipped; a failed draft load
            // seeds an empty list and no endpoint input.
            SeedRecentComputers(draft?.RecentEndpoints ?? [], draftTask.Result.IsSuccess ? draftTask.Result.Value?.EndpointInput : null);
            // The editor is replaced only when restore is allowed and the draft loaded with a
            // value. A failed load shows its message as a notice instead, and a successful load
            // with no draft leaves the editor unchanged.
            if (!SkipDraftRestore && draftTask.Result.IsSuccess && draftTask.Result.Value is { } restoredDraft)
            {
                Editor = EditorFromDraft(restoredDraft);
                if (HasEditorConnectionInput()) ConnectionState = "마지막 연결 입력 복원됨";
            }
            else if (!draftTask.Result.IsSuccess) NoticeMessage = draftTask.Result.Message;
            // Set after the editor has been chosen, so it becomes true only once restoration has
            // been decided.
            draftReady = true;
            AvailableDrives.Clear();
            // At most 26 drives are listed. Each item gets a callback that pushes its selection
            // back to the editor, and the sync after the loop marks items from the editor's
            // current selection.
            foreach (var root in drivesTask.Result.Take(26)) AvailableDrives.Add(new LocalDriveItemViewModel(root.Root, ApplyDriveSelectionsFromItems));
            SyncDriveItemsFromEditor();
            AvailableMonitors.Clear();
            // Monitors are not capped, unlike drives.
            foreach (var monitor in monitorsTask.Result) AvailableMonitors.Add(new MonitorItemViewModel(monitor, ApplyMonitorSelectionsFromItems));
            OnPropertyChanged(nameof(HasMultipleMonitors));
            SyncMonitorItemsFromEditor();
            OnPropertyChanged(nameof(CapabilityEnvironment));
            FilterCapabilities();
            // Handled last so the crash notice replaces any draft-load notice set above, and the
            // options panel is opened for the feedback flow.
            if (previousRunCrashed)
            {
                NoticeMessage = "이전 실행이 비정상 종료되었습니다. 의견 패널에서 이전 실행 상황과 진단 로그를 보낼 수 있습니다.";
                AreOptionsVisible = true;
                Feedback.OpenCrashRecovery();
            }
        });
    });

    /// <summary>
    /// Rebuilds the visible list from the full report. A null filter accepts every disposition, and
    /// an empty search after trimming accepts every item. Otherwise the search matches feature or
    /// reason case-insensitively, and only the first 128 matches are kept. Example: search "  gpu "
    /// becomes "gpu" and matches "GPU decode".
    /// </summary>
    private void FilterCapabilities()
    {
        var query = CapabilitySearch.Trim();
        CapabilityItems.Clear();
        foreach (var item in capabilityReport.Items
                     .Where(item => (CapabilityFilter is null || item.Disposition == CapabilityFilter) &&
                                    (query.Length == 0 ||
                                     item.Feature.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                     item.Reason.Contains(query, StringComparison.OrdinalIgnoreCase)))
                     .Take(128))
            CapabilityItems.Add(item);
    }

    /// <summary>
    /// Writes a bounded copy of the report: the first 128 items with each reason cut to 500
    /// characters. Truncated becomes true if it already was or if items were dropped. Example: 200
    /// items are written as 128, with Truncated true.
    /// </summary>
    private async Task ExportCapabilityReportAsync()
    {
        var export = capabilityReport with
        {
            Items = capabilityReport.Items.Take(128)
                .Select(item => item with { Reason = item.Reason[..Math.Min(item.Reason.Length, 500)] })
                .ToArray(),
            Truncated = capabilityReport.Truncated || capabilityReport.Items.Count > 128
        };
        // Web defaults give camelCase property names; indentation keeps the file readable.
        var serialized = System.Text.Json.JsonSerializer.Serialize(export,
            new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true });
        // The limit counts UTF-16 characters of the string, not encoded bytes: 128 * 1024 = 131072
        // characters.
        if (serialized.Length > 128 * 1024)
        {
            ValidationMessage = "기능 호환성 보고서가 허용 크기를 초과했습니다.";
            return;
        }
        // A false result from the save dialog is reported as cancellation, not failure.
        var saved = await files.SaveDiagnosticReportAsync("xremote-capabilities.json", serialized, lifetime.Token);
        ConnectionState = saved ? "기능 호환성 보고서 내보냄" : "기능 호환성 보고서 내보내기 취소됨";
    }

    /// <summary>
    /// Asks for consent before building anything, so a declined or failed prompt never produces
    /// bundle bytes. Consent-prompt errors and save errors are caught separately so each has its
    /// own message. OperationCanceledException is not caught here and leaves through BusyAsync.
    /// </summary>
    private Task ExportDiagnosticBundleAsync() => BusyAsync(async () =>
    {
        bool confirmed;
        try
        {
            confirmed = await confirmation.ConfirmAsync(
                "진단 번들 내보내기",
                "포함: 앱/세션 상태, 기능 개수, 시간. 제외: 암호와 자격 증명 참조, 대상과 사용자, 화면 캡처, 세션·가상 채널 payload, 원시 COM 진단, crash dump. 이 내용으로 진단 번들을 저장하시겠습니까?",
                "동의하고 저장",
                lifetime.Token);
        }
        catch (NotSupportedException)
        {
            ValidationMessage = "이 플랫폼에서 진단 번들 동의 창을 표시할 수 없습니다.";
            ConnectionState = "진단 번들 내보내기 미지원";
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ValidationMessage = "진단 번들 동의 창을 표시할 권한이 없습니다.";
            ConnectionState = "진단 번들 내보내기 실패";
            return;
        }
        if (!confirmed)
        {
            ConnectionState = "진단 번들 내보내기 취소됨 · 파일 생성 안 함";
            return;
        }
        try
        {
            // The context passes only the session flags and the capability item count, not the
            // items themselves.
            var bytes = await diagnostics.BuildAsync(
                new DiagnosticBundleContext(sessionActive, reconnecting, capabilityReport.Items.Count), lifetime.Token);
            // The size is checked on the raw bytes before they are decoded to a string for saving.
            if (bytes.Length > DiagnosticBundleBuilder.MaximumBundleBytes)
            {
                ValidationMessage = "진단 번들이 허용 크기를 초과했습니다.";
                ConnectionState = "진단 번들 내보내기 실패";
                return;
            }
            var serialized = System.Text.Encoding.UTF8.GetString(bytes);
            var saved = await files.SaveDiagnosticReportAsync("xremote-diagnostics.json", serialized, lifetime.Token);
            ConnectionState = saved ? "진단 번들 내보냄" : "진단 번들 내보내기 취소됨 · 파일 생성 안 함";
        }
        catch (NotSupportedException)
        {
            ValidationMessage = "이 플랫폼에서 진단 번들 파일 저장을 지원하지 않습니다.";
            ConnectionState = "진단 번들 내보내기 미지원";
        }
        catch (UnauthorizedAccessException)
        {
            ValidationMessage = "진단 번들 파일을 저장할 권한이 없습니다.";
            ConnectionState = "진단 번들 내보내기 실패";
        }
        catch (IOException)
        {
            ValidationMessage = "진단 번들 파일을 저장하지 못했습니다.";
            ConnectionState = "진단 번들 내보내기 실패";
        }
    });

    /// <summary>
    /// Returns true at once when no session is active. Otherwise it can ask for confirmation, using
    /// the tab title when a tab is being closed. It returns true only if the surface accepts a
    /// graceful close.
    /// </summary>
    public async Task<bool> RequestWindowCloseAsync(bool closingTab = false, bool confirm = true)
    {
        if (!sessionActive) return true;
        var prompt = closingTab ? $"{SessionTabTitle} 원격 세션을 정상 종료하고 이 탭을 닫으시겠습니까?" : "원격 세션을 정상 종료하고 창을 닫으시겠습니까?";
        if (confirm && !await confirmation.ConfirmAsync("원격 세션 종료", prompt, "연결 종료", lifetime.Token)) return false;
        // Set before the close request so it is already true while the close runs; it is reset if
        // the surface refuses or the request is cancelled.
        disconnectRequestedByUser = true;
        try
        {
            var closed = await surface.RequestGracefulCloseAsync(lifetime.Token);
            if (!closed) disconnectRequestedByUser = false;
            return closed;
        }
        catch (OperationCanceledException)
        {
            disconnectRequestedByUser = false;
            return false;
        }
    }

    /// <summary>
    /// Only selects the profile and never loads the editor or connects. SingleOrDefault throws if
    /// two list items share the id.
    /// </summary>
    public Task SelectProfileFromExternalRequestAsync(Guid profileId) => ui.InvokeAsync(() =>
    {
        var match = Profiles.SingleOrDefault(item => item.ProfileId == profileId);
        if (match is null)
        {
            ValidationMessage = "요청한 저장 프로필을 찾을 수 없습니다.";
            ConnectionState = "외부 프로필 선택 실패";
            return;
        }
        SelectedProfile = match;
        ValidationMessage = null;
        NoticeMessage = "외부 링크에서 저장 프로필을 선택했습니다. 연결은 사용자가 직접 시작해야 합니다.";
        ConnectionState = "프로필 선택됨 · 자동 연결 안 함";
    });

    /// <summary>
    /// Help is checked first and only shows usage. A command naming a file needs the caller's
    /// already-read file, and null means reading it failed. A connect command with an endpoint
    /// builds an unsaved profile with a fresh id. Any other command changes nothing.
    /// </summary>
    public async Task ApplyStartupCommandAsync(MstscCommand command, RdpFileSelection? file = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        lifetime.Token.ThrowIfCancellationRequested();
        if (command.Kind == MstscCommandKind.Help)
        {
            await ui.InvokeAsync(() =>
            {
                ConnectionState = "명령행 도움말";
                NoticeMessage = "사용법: xRemote [file.rdp] | /edit file.rdp | /v:server[:port] [/g:gateway] [/admin] [/f] [/w:width /h:height] [/public] [/multimon|/span] [/restrictedAdmin|/remoteGuard] [/prompt] | /l | /shadow:id [/control] [/noConsentPrompt] | /?";
            });
            return;
        }
        if (command.ConnectionFile is not null)
        {
            if (file is null) { await ApplyStartupFailureAsync("시작 RDP 파일을 읽지 못했습니다."); return; }
            await ImportSelectionAsync(file, command.Kind == MstscCommandKind.Edit ? "RDP 파일 편집" : "RDP 파일 가져오기");
            return;
        }
        if (command.Kind == MstscCommandKind.Connect && command.Endpoint is { } endpoint)
        {
            var profile = new ConnectionProfile
            {
                ProfileId = Guid.NewGuid(),
                DisplayName = endpoint.Host,
                Endpoint = endpoint,
                Options = command.Options,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
            await ui.InvokeAsync(() =>
            {
                Editor = ProfileEditorViewModel.From(profile);
                // Cleared so the save passes no expected timestamp to the store for this new
                // profile.
                Editor.ExpectedUpdatedAtUtc = null;
                ConnectionState = "명령행 연결 설정 · 저장 전 검토 필요";
                NoticeMessage = command.PromptForCredentials ? "연결 전에 플랫폼 보안 자격 증명 입력을 실행하세요." : "명령행 설정을 검토한 뒤 저장하거나 연결하세요.";
            });
        }
    }

    public Task ApplyStartupFailureAsync(string message) => ui.InvokeAsync(() =>
    {
        ValidationMessage = message;
        ConnectionState = "시작 인자 처리 실패";
    });

    /// <summary>
    /// Ignored once the view model is disposed or its lifetime is cancelled. On success the message
    /// goes to the notice and validation is cleared; on failure it is the other way round.
    /// </summary>
    public Task ApplyStartupActionResultAsync(bool succeeded, string state, string message) => ui.InvokeAsync(() =>
    {
        if (disposed != 0 || lifetime.IsCancellationRequested) return;
        ConnectionState = state;
        ValidationMessage = succeeded ? null : message;
        NoticeMessage = succeeded ? message : null;
    });

    /// <summary>
    /// Throws before queuing if the lifetime is already cancelled, and checks again on the UI
    /// thread because disposal can happen in between. FirstOrDefault picks the first of any
    /// duplicate ids. Unlike the external selection path, it also loads the editor.
    /// </summary>
    public Task ApplyProfileActivationAsync(Guid profileId)
    {
        lifetime.Token.ThrowIfCancellationRequested();
        return ui.InvokeAsync(() =>
        {
            if (disposed != 0 || lifetime.IsCancellationRequested) return;
            var item = Profiles.FirstOrDefault(value => value.Profile.ProfileId == profileId);
            if (item is null)
            {
                ValidationMessage = "프로필 URI가 가리키는 기존 프로필을 찾을 수 없습니다.";
                ConnectionState = "프로필 URI 선택 실패";
                return;
            }
            SelectedProfile = item;
            Editor = ProfileEditorViewModel.From(item.Profile);
            ValidationMessage = null;
            ConnectionState = "프로필 URI로 기존 프로필 선택됨 · 자동 연결 안 함";
        });
    }

    /// <summary>
    /// Clears the selection so the blank editor is not tied to any stored profile, and opens the
    /// first settings tab.
    /// </summary>
    private Task NewAsync()
    {
        SelectedProfile = null;
        Editor = new ProfileEditorViewModel();
        SelectedSettingsTabIndex = 0;
        AreOptionsVisible = true;
        ClearMessages();
        ConnectionState = "새 프로필 편집 중";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing without a selection; the editor is rebuilt from the stored profile, discarding
    /// unsaved form changes.
    /// </summary>
    private Task EditAsync()
    {
        if (SelectedProfile is { } item)
        {
            Editor = ProfileEditorViewModel.From(item.Profile);
            ConnectionState = "프로필 편집 중";
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears the id, expected timestamp and both credential references, so saving creates a
    /// separate profile that shares no stored credentials. RaiseEditor is needed because these
    /// fields change after Editor was assigned.
    /// </summary>
    private Task DuplicateAsync()
    {
        if (SelectedProfile is { } item)
        {
            Editor = ProfileEditorViewModel.From(item.Profile);
            Editor.ProfileId = null;
            Editor.ExpectedUpdatedAtUtc = null;
            Editor.CredentialReference = null;
            Editor.GatewayCredentialReference = null;
            Editor.DisplayName += " 복사본";
            SelectedSettingsTabIndex = 0;
            AreOptionsVisible = true;
            RaiseEditor();
            ConnectionState = "복제 프로필 편집 중 · 자격 증명 미복제";
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Validates first and stops with focus on the failing field. A successful save deletes the
    /// editor's credential staging, reloads the list and reports whether a password is still
    /// needed.
    /// </summary>
    private async Task SaveAsync()
    {
        ClearMessages();
        var built = Build(Editor, false);
        if (!built.IsSuccess)
        {
            ValidationMessage = built.Message;
            ConnectionState = "입력 확인 필요";
            AreOptionsVisible = true;
            RequestValidationFocus(Editor);
            return;
        }
        // The connection history is carried over from the cached profile with the same id and
        // dropped in public mode. A new profile finds no match, so its history is null.
        var previousHistory = all.SingleOrDefault(item => item.ProfileId == built.Value!.ProfileId)?.RecentConnection;
        built = Result<ConnectionProfile>.Success(built.Value! with
        {
            RecentConnection = built.Value.Options.Session.PublicMode ? null : previousHistory
        });
        await BusyAsync(async () =>
        {
            var result = await store.SaveAsync(built.Value!, Editor.ExpectedUpdatedAtUtc, lifetime.Token);
            if (!result.IsSuccess)
            {
                ValidationMessage = result.Message;
                return;
            }
            // Staging is removed only after the store accepted the save, so a failed save keeps
            // it.
            await DeleteCredentialStagingAsync(Editor);
            var list = await store.ListAsync(lifetime.Token);
            // A failed reload keeps the previous list.
            if (list.IsSuccess) Load(list);
            OnSaved(result.Value!);
            NoticeMessage = NeedsCredentialBeforeConnect(built.Value!)
                ? "프로필을 저장했습니다. 연결 전에 그리드에서 암호를 입력하세요."
                : "프로필을 저장했습니다.";
            ConnectionState = "저장 완료";
        });
    }

    /// <summary>
    /// The prompt mentions credentials only when the platform supports them and the profile has a
    /// host or gateway reference. Cancellation of the prompt is swallowed only during shutdown.
    /// After the delete, the list is reloaded even when the delete failed.
    /// </summary>
    private async Task DeleteAsync()
    {
        var p = SelectedProfile?.Profile;
        if (p is null) return;
        bool confirmed;
        var prompt = credentials.IsSupported && (p.CredentialReference is not null || p.Options.Gateway?.CredentialReference is not null)
            ? "선택한 프로필과 이 연결에 저장된 자격 증명을 함께 삭제합니다."
            : "선택한 프로필을 삭제합니다.";
        try { confirmed = await confirmation.ConfirmAsync("프로필 삭제", prompt, "삭제", lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (NotSupportedException)
        {
            ValidationMessage = "이 플랫폼에서 삭제 확인 창을 표시할 수 없습니다.";
            ConnectionState = "프로필 삭제 미지원";
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ValidationMessage = "삭제 확인 창을 표시할 권한이 없습니다.";
            ConnectionState = "프로필 삭제 실패";
            return;
        }
        if (!confirmed)
        {
            ConnectionState = "프로필 삭제 취소됨";
            return;
        }
        await BusyAsync(async () =>
        {
            // Orphan cleanup runs against `all` before the reload, which is why it skips the
            // deleted profile itself.
            var deleted = await store.DeleteAsync(p.ProfileId, cancellationToken: lifetime.Token);
            if (deleted.IsSuccess)
            {
                await DeleteOrphanedCredentialsAsync(p);
                await DeleteCredentialStagingAsync(Editor);
                // A form left on the deleted profile stays as a new connection, as a copy does,
                // without the deleted credentials.
                if (Editor.ProfileId == p.ProfileId)
                {
                    // Unbinds the form from the deleted id so a later save creates a new profile
                    // instead of targeting the removed one.
                    Editor.BindIdentity(null, null, null);
                    Editor.GatewayCredentialReference = null;
                    RaiseEditor();
                }
            }
            else ValidationMessage = deleted.Message;
            var list = await store.ListAsync(lifetime.Token);
            if (list.IsSuccess) Load(list);
        });
    }

    /// <summary>
    /// Collects the host and gateway references, skipping blank ones and removing ordinal
    /// duplicates. Example: host and gateway both "a" lead to one delete attempt.
    /// </summary>
    private async Task DeleteOrphanedCredentialsAsync(ConnectionProfile deleted)
    {
        if (!credentials.IsSupported) return;
        foreach (var reference in new[] { deleted.CredentialReference, deleted.Options.Gateway?.CredentialReference }
                     .Where(reference => !string.IsNullOrWhiteSpace(reference))
                     .Select(reference => reference!)
                     .Distinct(StringComparer.Ordinal))
        {
            // A credential is kept if any remaining profile still uses it as either host or
            // gateway reference, so shared credentials survive the deletion of one profile. The
            // list may still hold the deleted profile, before the deletion is reloaded, so that
            // one is skipped.
            if (all.Any(other => other.ProfileId != deleted.ProfileId &&
                                 (string.Equals(other.CredentialReference, reference, StringComparison.Ordinal) ||
                                  string.Equals(other.Options.Gateway?.CredentialReference, reference, StringComparison.Ordinal))))
                continue;
            PlatformCredentialDeleteResult removed;
            // Uses no cancellation so cleanup is not cut short by shutdown, and turns any
            // exception into a failed result.
            try { removed = await credentials.DeleteReferenceAsync(reference, CancellationToken.None); }
            catch (Exception) { removed = new PlatformCredentialDeleteResult(false, "저장된 자격 증명 정리에 실패했습니다. Windows 자격 증명 관리자에서 xremote 항목을 확인하세요."); }
            // Each failure overwrites the notice, so with two failures only the second message
            // remains.
            if (!removed.Succeeded) await ui.InvokeAsync(() => NoticeMessage = removed.Message);
        }
    }

    /// <summary>
    /// Reading errors map to messages by type, and cancellation during shutdown returns silently. A
    /// null selection means the picker was cancelled.
    /// </summary>
    private async Task ImportAsync()
    {
        RdpFileSelection? selection;
        try { selection = await files.OpenRdpFileAsync(lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (RdpFileTooLargeException)
        {
            ValidationMessage = "RDP 파일이 허용 크기를 초과했습니다.";
            ConnectionState = "RDP 파일 가져오기 실패";
            return;
        }
        catch (UnauthorizedAccessException)
        {
            ValidationMessage = "RDP 파일 읽기 권한이 거부되었습니다.";
            ConnectionState = "RDP 파일 가져오기 실패";
            return;
        }
        catch (NotSupportedException)
        {
            ValidationMessage = "이 플랫폼에서 RDP 파일 선택을 지원하지 않습니다.";
            ConnectionState = "RDP 파일 가져오기 미지원";
            return;
        }
        catch (IOException)
        {
            ValidationMessage = "RDP 파일을 읽을 수 없습니다.";
            ConnectionState = "RDP 파일 가져오기 실패";
            return;
        }
        if (selection is null) { ConnectionState = "RDP 파일 가져오기 취소됨"; return; }
        await ImportSelectionAsync(selection, "RDP 파일 가져옴");
    }

    /// <summary>
    /// Parses on the thread pool and builds a new, unsaved profile with a fresh id for every
    /// import. It keeps the file's unrecognised entries and tells the user the signature state
    /// along with any warnings.
    /// </summary>
    private async Task ImportSelectionAsync(RdpFileSelection selectedFile, string operation)
    {
        var parsed = await Task.Run(() => RdpFileCodec.Parse(selectedFile.Content), lifetime.Token);
        if (!parsed.IsSuccess) { ValidationMessage = parsed.Message; ConnectionState = $"{operation} 실패"; return; }
        var import = parsed.Value!;
        var profileId = Guid.NewGuid();
        var profile = new ConnectionProfile { ProfileId = profileId, DisplayName = ImportName(selectedFile.DisplayName), Endpoint = import.Endpoint, UserNameHint = import.UserNameHint, Options = import.Options, UpdatedAtUtc = DateTimeOffset.UtcNow };
        Editor = ProfileEditorViewModel.From(profile);
        Editor.ExpectedUpdatedAtUtc = null;
        SelectedSettingsTabIndex = 0;
        AreOptionsVisible = true;
        // ExportAsync looks these entries up by profile id to write them back into the file.
        unknownRdpEntries[profileId] = import.UnknownEntries;
        // Any state other than unsigned or present-but-unverified is reported as a damaged or
        // incomplete signature.
        var signature = import.SecurityInfo.SignatureState switch
        {
            RdpFileSignatureState.Unsigned => "서명되지 않은 RDP 파일입니다.",
            RdpFileSignatureState.PresentUnverified => "서명 필드는 있으나 게시자 검증은 지원되지 않습니다.",
            _ => "RDP 서명 필드가 손상되었거나 불완전합니다."
        };
        NoticeMessage = $"{signature} {(import.Warnings.Count == 0 ? "RDP 설정을 검토한 뒤 저장하세요. 자격 증명은 포함되지 않습니다." : string.Join(" ", import.Warnings) + " 암호 값은 가져오지 않습니다.")}";
        ConnectionState = $"{operation} · 저장 전 검토 필요";
    }

    /// <summary>
    /// Gateway usage: no gateway gives None, auto-detect or local bypass gives Detect, and anything
    /// else gives Always. Example: a gateway with AutoDetect false and BypassForLocalAddresses true
    /// gives Detect. Missing unknown entries default to an empty set.
    /// </summary>
    private async Task ExportAsync()
    {
        var p = SelectedProfile?.Profile;
        if (p is null) return;
        var gateway = p.Options.Gateway is null ? RdpGatewayUsageMethod.None : p.Options.Gateway.AutoDetect || p.Options.Gateway.BypassForLocalAddresses ? RdpGatewayUsageMethod.Detect : RdpGatewayUsageMethod.Always;
        var data = new RdpFileImport { Endpoint = p.Endpoint, UserNameHint = p.UserNameHint, Options = p.Options, AdministrativeSession = p.Options.Session.AdministrativeSession, GatewayUsageMethod = gateway, UnknownEntries = unknownRdpEntries.GetValueOrDefault(p.ProfileId) ?? [] };
        var result = await Task.Run(() => RdpFileCodec.Write(data), lifetime.Token);
        if (!result.IsSuccess) { ValidationMessage = result.Message; ConnectionState = "RDP 파일 내보내기 실패"; return; }
        try
        {
            var saved = await files.SaveRdpFileAsync(FileName(p.DisplayName) + ".rdp", result.Value!, lifetime.Token);
            ConnectionState = saved ? "RDP 파일 내보냄 · 자격 증명 및 원본 서명 제외" : "RDP 파일 내보내기 취소됨";
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (UnauthorizedAccessException)
        {
            ValidationMessage = "RDP 파일 쓰기 권한이 거부되었습니다.";
            ConnectionState = "RDP 파일 내보내기 실패";
        }
        catch (NotSupportedException)
        {
            ValidationMessage = "이 플랫폼에서 RDP 파일 저장을 지원하지 않습니다.";
            ConnectionState = "RDP 파일 내보내기 미지원";
        }
        catch (IOException)
        {
            ValidationMessage = "RDP 파일을 기록할 수 없습니다.";
            ConnectionState = "RDP 파일 내보내기 실패";
        }
    }

    /// <summary>
    /// True only when the platform supports credentials, the profile has no host reference, and
    /// none of remote credential guard, restricted admin, prompting or a credential managed by
    /// Windows will provide one. Example: restricted admin turned on gives false.
    /// </summary>
    private bool NeedsCredentialBeforeConnect(ConnectionProfile p) => credentials.IsSupported && string.IsNullOrWhiteSpace(p.CredentialReference) && !p.Options.Security.EnableRemoteCredentialGuard && !p.Options.Security.EnableRestrictedAdmin && !p.Options.Security.PromptForCredentials && !p.WindowsManagesHostCredential;
    /// <summary>
    /// Rethrows cancellation only when the lifetime is cancelled; any other failure counts as no
    /// saved credential.
    /// </summary>
    private async Task<bool> HasWindowsSavedHostCredentialAsync(ConnectionProfile p)
    {
        try { return await credentials.HasWindowsSavedHostCredentialAsync(p.Endpoint.Host, lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { throw; }
        catch (Exception) { return false; }
    }
}
