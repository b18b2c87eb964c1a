/*
 * Holds the credential and connection actions of the shell view model: moving a host to a
 * Windows-saved sign-in, deleting host or gateway credentials, resetting sign-in, and starting,
 * cancelling and ending a session. Each profile change follows the same order. It saves with the
 * revision it read, and on Conflict it rereads the store and tries once more. It then updates the
 * in-memory list and editor through ui.InvokeAsync. It deletes the platform secret only after
 * checking under profilesGate that no profile, as host or gateway, still references it. Connecting
 * first resolves a profile and records the attempt. It then prompts for a credential if needed and
 * installs a linked cancellation source in connectionCancellation. It adjusts display and monitor
 * options before handing the profile to surface.ConnectAsync on the thread pool.
 */
using System.ComponentModel;
using XRemote.Abstractions;
using XRemote.App.Platform;

namespace XRemote.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Used after a sign-in through the Windows dialog succeeded while the profile still pointed at
    /// an xRemote-stored host secret. It clears that reference and marks Windows as managing the
    /// host credential. It then deletes the secret if nothing else uses it. Failures end up as a
    /// NoticeMessage rather than an exception.
    /// </summary>
    private async Task RetireSupersededHostCredentialAsync(ConnectionProfile attempted)
    {
        // Only a lifetime cancellation during a save or read is swallowed. Any other
        // OperationCanceledException propagates to the caller.
        try
        {
            // With no reference to retire, or no platform credential store, there is nothing to
            // save or delete.
            if (string.IsNullOrWhiteSpace(attempted.CredentialReference) ||
                !credentials.IsSupported)
            {
                return;
            }

            // Captured once, so the loop and the final deletion always act on the reference the
            // attempt used, even if the profile changes meanwhile.
            var reference = attempted.CredentialReference;
            ConnectionProfile? latest;
            // The profile list is shared with UI-thread writers, so it is read under profilesGate.
            lock (profilesGate)
            {
                latest = all.FirstOrDefault(x => x.ProfileId == attempted.ProfileId);
            }

            Result<ConnectionProfile>? saved = null;
            // Allows at most two saves: the first against the in-memory copy, the second against a
            // fresh store read after a Conflict.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // If the profile is gone or now holds a different reference, another change
                // already replaced it. The loop stops with saved unchanged, which is still null on
                // the first pass.
                if (latest is null ||
                    !string.Equals(
                        latest.CredentialReference, reference, StringComparison.Ordinal))
                {
                    break;
                }

                var basis = latest;
                var updated = basis with
                {
                    CredentialReference = null,
                    WindowsManagesHostCredential = true,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                };

                // The save passes the revision it was based on, so the store rejects it with
                // Conflict if another writer got there first.
                saved = await Task.Run(
                    () => store.SaveAsync(updated, basis.UpdatedAtUtc, lifetime.Token),
                    lifetime.Token);

                if (saved.IsSuccess)
                {
                    break;
                }

                // Only a Conflict is retried. Any other failure ends the loop with the failed
                // result in saved.
                if (saved.Failure != FailureKind.Conflict)
                {
                    break;
                }

                // The reread supplies the revision the next save is based on. A failed read sets
                // latest to null, which ends the loop at its top check.
                var read = await Task.Run(
                    () => store.GetAsync(attempted.ProfileId, lifetime.Token),
                    lifetime.Token);
                latest = read.IsSuccess ? read.Value : null;
            }

            // This also covers the case where no save was attempted because the profile vanished
            // or its reference changed. After two Conflicts the same notice appears.
            if (saved is null || !saved.IsSuccess)
            {
                await ui.InvokeAsync(
                    () => NoticeMessage =
                        "Windows 보안 창에서 저장한 자격 증명으로 로그인했지만, 이 연결의 이전 " +
                        "xRemote 저장 암호를 정리하지 못했습니다. 연결 옵션에서 자격 증명을 " +
                        "다시 저장하세요.");
                return;
            }

            var retired = saved.Value;
            await ui.InvokeAsync(() =>
            {
                // The saved copy replaces the list entry in place and Filter reruns under the same
                // lock. A profile no longer in the list is not re-added.
                lock (profilesGate)
                {
                    var index = all.FindIndex(x => x.ProfileId == retired.ProfileId);
                    if (index >= 0)
                    {
                        all[index] = retired;
                    }

                    Filter();
                }

                // Only an editor showing this profile is rebound, to no reference and the new
                // revision, so later saves from it start from what was stored.
                if (Editor.ProfileId == retired.ProfileId)
                {
                    Editor.BindIdentity(
                        retired.ProfileId, null, retired.UpdatedAtUtc,
                        windowsManagesHostCredential: true);
                }

                RaiseCompactCredentialState();
                NoticeMessage =
                    "Windows 보안 창에서 \"기억\"으로 저장한 자격 증명으로 로그인했습니다. " +
                    "맞지 않던 xRemote 저장 암호는 이 연결에서 지웠고, 다음부터 " +
                    "Windows에 저장된 자격 증명을 씁니다.";
            });

            // Profiles may share one secret, for example duplicates. Here == on strings compares
            // ordinally.
            bool stillReferenced;
            lock (profilesGate)
            {
                stillReferenced = all.Any(x =>
                    x.CredentialReference == reference ||
                    x.Options.Gateway?.CredentialReference == reference);
            }

            if (stillReferenced)
            {
                return;
            }

            PlatformCredentialDeleteResult deleted;
            try
            {
                // CancellationToken.None keeps the deletion from being skipped when lifetime
                // cancellation starts after the profile was already saved.
                deleted = await credentials.DeleteReferenceAsync(
                    reference, CancellationToken.None);
            }
            catch (Exception)
            {
                // Any exception becomes a failed result, so the user is told to check the Windows
                // credential manager instead of the method throwing.
                deleted = new PlatformCredentialDeleteResult(
                    false, "보안 저장소 항목 정리에 실패했습니다. Windows 자격 증명 관리자에서 해당 xRemote 항목을 확인하세요.");
            }

            if (!deleted.Succeeded)
            {
                await ui.InvokeAsync(() => NoticeMessage = deleted.Message);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Runs the prompt inside BusyAsync and discards the profile that RequestCredentialCoreAsync
    /// returns.
    /// </summary>
    private Task RequestCredentialAsync(PlatformCredentialKind kind)
    {
        return BusyAsync(async () =>
        {
            await RequestCredentialCoreAsync(kind);
        });
    }

    /// <summary>
    /// Removes a platform entry by reference without throwing. Exceptions become a failed result
    /// carrying a message about a possible orphaned entry.
    /// </summary>
    private async Task<PlatformCredentialDeleteResult> CleanupNewCredentialAsync(string reference)
    {
        try
        {
            return await credentials.DeleteReferenceAsync(reference, CancellationToken.None);
        }
        catch (Exception)
        {
            return new PlatformCredentialDeleteResult(
                false,
                "새 자격 증명 정리에 실패했습니다. Windows 자격 증명 관리자에서 고아 xremote 항목을 확인하세요.");
        }
    }

    /// <summary>
    /// Deletes the stored host or gateway account of the credential target profile after
    /// confirmation. The profile is saved without the reference before the secret itself is
    /// removed, so a failed deletion leaves an unused entry, not a dangling reference.
    /// </summary>
    private Task DeleteCredentialAsync(PlatformCredentialKind kind)
    {
        return BusyAsync(async () =>
        {
            // Without a target profile the action does nothing and shows no message.
            var profile = CredentialTargetProfile;
            if (profile is null)
            {
                return;
            }

            var hostKind = kind == PlatformCredentialKind.Host;
            // The host label comes from the profile endpoint. The gateway label comes from the
            // GatewayAddress property.
            var endpoint = hostKind ? new ProfileItemViewModel(profile).Endpoint : GatewayAddress;
            var title = hostKind ? "원격 데스크톱 계정" : "TS게이트웨이 계정";
            if (!await confirmation.ConfirmAsync(
                    title,
                    $"{endpoint}에 대해 저장된 계정 정보를 삭제하시겠습니까?",
                    "삭제",
                    lifetime.Token))
            {
                return;
            }

            // The reference is taken before saving, because the saved profile no longer carries it
            // and the deletion below needs it.
            var currentReference = hostKind
                ? profile.CredentialReference
                : profile.Options.Gateway?.CredentialReference;
            Result<ConnectionProfile>? stored = null;
            if (hostKind)
            {
                // Host deletion is delegated. Its result feeds the same checks as the gateway
                // path.
                stored = await DeleteHostCredentialAsync(profile, currentReference);
            }
            else
            {
                // The gateway path always reads the store first, so within two passes it makes
                // only one save. Pass 0 reads, and pass 1 saves against that read. A Conflict on
                // pass 1 leaves stored holding the failed save, because the loop ends before
                // another save.
                Result<ConnectionProfile>? latest = null;
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    // Reset on every pass, so a pass that only reads leaves stored null. Null is
                    // reported below as settings that could not be checked.
                    stored = null;
                    var latestProfile = latest?.Value;
                    if (latestProfile is not null)
                    {
                        // The gateway reference is cleared only if a gateway exists. Without one,
                        // the profile is still saved with a new UpdatedAtUtc.
                        var updated = latestProfile with
                        {
                            Options = latestProfile.Options with
                            {
                                Gateway = latestProfile.Options.Gateway is { } gateway
                                    ? gateway with
                                    {
                                        CredentialReference = null
                                    }
                                    : null
                            },
                            UpdatedAtUtc = DateTimeOffset.UtcNow
                        };

                        stored = await Task.Run(
                            () => store.SaveAsync(updated, latestProfile.UpdatedAtUtc, lifetime.Token),
                            lifetime.Token);
                        latest = stored;
                        if (stored.IsSuccess)
                        {
                            break;
                        }
                        if (stored.Failure != FailureKind.Conflict)
                        {
                            break;
                        }

                        var read = await Task.Run(
                            () => store.GetAsync(profile.ProfileId, lifetime.Token), lifetime.Token);
                        latest = read;
                    }
                    else
                    {
                        var read = await Task.Run(
                            () => store.GetAsync(profile.ProfileId, lifetime.Token), lifetime.Token);
                        latest = read;
                        // A failed read is passed through as the result, so its message is what
                        // the user sees.
                        if (!read.IsSuccess)
                        {
                            stored = read;
                            break;
                        }
                    }
                }
            }

            // Null means the read succeeded but returned no profile to save. Nothing is deleted.
            if (stored is null)
            {
                await ui.InvokeAsync(() => ValidationMessage = "설정을 확인하지 못해 자격 증명을 삭제하지 않았습니다.");
                return;
            }
            if (!stored.IsSuccess)
            {
                await ui.InvokeAsync(() => ValidationMessage = stored.Message);
                return;
            }

            // The editor is rebuilt from the saved profile, replacing whatever it held, so it
            // matches the revision on disk.
            await ui.InvokeAsync(() =>
            {
                Upsert(stored.Value!);
                Editor = ProfileEditorViewModel.From(stored.Value!);
                RaiseCompactCredentialState();
                ValidationMessage = null;
                ConnectionState = "로그인 요청 취소됨";
            });

            // If currentReference is null, any profile without a reference matches, including the
            // one just saved. Nothing is deleted and the result counts as success.
            bool stillReferenced;
            lock (profilesGate)
            {
                stillReferenced = all.Any(other =>
                    string.Equals(other.CredentialReference, currentReference, StringComparison.Ordinal) ||
                    string.Equals(other.Options.Gateway?.CredentialReference, currentReference, StringComparison.Ordinal));
            }

            PlatformCredentialDeleteResult deleted;
            if (stillReferenced)
            {
                // A shared secret is left in place and reported as deleted, because this profile
                // no longer points at it.
                deleted = PlatformCredentialDeleteResult.Success;
            }
            else
            {
                try
                {
                    // Not tied to lifetime, so the secret is still removed if shutdown begins
                    // after the profile was saved.
                    deleted = await credentials.DeleteReferenceAsync(
                        currentReference,
                        CancellationToken.None);
                }
                catch (Exception)
                {
                    deleted = new PlatformCredentialDeleteResult(
                        false, "설정은 저장했지만 로컬 저장 암호 정리에 실패했습니다. Windows 자격 증명 관리자에서 해당 xRemote 항목을 확인하세요.");
                }
            }

            // Success is a notice. A failed deletion is shown as a validation message while the
            // profile change stays saved.
            await ui.InvokeAsync(() =>
            {
                if (deleted.Succeeded)
                {
                    NoticeMessage = "계정 정보를 삭제했습니다. 다시 연결하면 새 계정 정보를 요청합니다.";
                }
                else
                {
                    ValidationMessage = deleted.Message;
                }
            });
        });
    }

    // Resets what "this computer and account" stored for one computer, so a
    // rejected or abandoned prompt can be sent again. Editor reloads from disk
    // (these writes happen regardless of pending edits) and the save uses the
    // store revision so a concurrent Settings change is never overwritten.
    private Task ResetSignInAsync()
    {
        return BusyAsync(async () =>
        {
            // Without a target profile nothing happens.
            var profile = CredentialTargetProfile;
            if (profile is null)
            {
                return;
            }

            var host = new ProfileItemViewModel(profile).Endpoint;
            if (!await confirmation.ConfirmAsync(
                    "원격 데스크톱 연결",
                    host + "에 대해 저장된 로그인 정보를 초기화하시겠습니까?" +
                    "\n\nxRemote와 Windows에 저장된 이 컴퓨터의 사용자 이름·암호를 지웁니다. " +
                    "다음 연결 때 Windows 보안 창이 묻습니다. 거기서 \"기억\"을 선택하면 " +
                    "그다음부터는 묻지 않습니다.",
                    "초기화",
                    lifetime.Token))
            {
                return;
            }

            // Starts from the in-memory profile. The save is based on its UpdatedAtUtc and is
            // retried once after a Conflict.
            var reference = profile.CredentialReference;
            var current = profile;
            Result<ConnectionProfile>? saved = null;
            // The loop stops early when a reread fails, since current is then null.
            for (var attempt = 0; attempt < 2 && current is not null; attempt++)
            {
                var basis = current;
                var updated = basis with
                {
                    CredentialReference = null,
                    WindowsManagesHostCredential = true,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                };

                saved = await Task.Run(
                    () => store.SaveAsync(updated, basis.UpdatedAtUtc, lifetime.Token),
                    lifetime.Token);
                if (saved.IsSuccess)
                {
                    break;
                }

                if (saved.Failure != FailureKind.Conflict)
                {
                    break;
                }

                var read = await Task.Run(
                    () => store.GetAsync(profile.ProfileId, lifetime.Token), lifetime.Token);
                current = read.IsSuccess ? read.Value : null;
                // Fills the reference only when the in-memory profile had none. For example, a
                // null reference becomes the stored one after the reread, while an existing
                // reference is kept.
                reference ??= current?.CredentialReference;
            }

            // Uses the store's failure message when there is one, else a generic could-not-reread
            // text.
            if (saved is null || !saved.IsSuccess || saved.Value is null)
            {
                await ui.InvokeAsync(() =>
                {
                    ValidationMessage = saved?.Message ?? "연결을 다시 읽지 못했습니다.";
                    ConnectionState = "로그인 정보 초기화 실패";
                });
                return;
            }

            var stored = saved.Value;
            await ui.InvokeAsync(() =>
            {
                // The list and editor take the saved profile, so pending editor changes are
                // replaced.
                Upsert(stored);
                Editor = ProfileEditorViewModel.From(stored);
                RaiseCompactCredentialState();
                ValidationMessage = null;
                ConnectionState = "로그인 정보 초기화됨";
            });

            // Both deletions are attempted even if the first fails. Their messages are joined with
            // spaces into one notice.
            var problems = new List<string>();

            // The xRemote-stored password, unless another profile still uses
            // the same entry (duplicates and recovered legacy profiles can).
            if (!string.IsNullOrWhiteSpace(reference))
            {
                bool stillUsed;
                lock (profilesGate)
                {
                    stillUsed = all.Any(p =>
                        p.CredentialReference == reference ||
                        p.Options.Gateway?.CredentialReference == reference);
                }

                // A reference still used by another profile is left alone without adding a
                // problem.
                if (!stillUsed)
                {
                    PlatformCredentialDeleteResult deleted;
                    try
                    {
                        deleted = await credentials.DeleteReferenceAsync(
                            reference, CancellationToken.None);
                    }
                    catch (Exception)
                    {
                        deleted = new PlatformCredentialDeleteResult(
                            false, "xRemote 저장 암호를 지우지 못했습니다.");
                    }

                    if (!deleted.Succeeded)
                    {
                        problems.Add(deleted.Message);
                    }
                }
            }

            // The Windows-stored account for this computer: the only place the
            // native dialog's "기억" acceptance lives.
            PlatformCredentialDeleteResult windows;
            try
            {
                // Keyed by the saved endpoint's host name. It runs whether or not an xRemote
                // reference existed.
                windows = await credentials.DeleteWindowsSavedHostCredentialAsync(
                    stored.Endpoint.Host, CancellationToken.None);
            }
            catch (Exception)
            {
                windows = new PlatformCredentialDeleteResult(
                    false,
                    "Windows에 저장된 이 컴퓨터의 자격 증명을 지우지 못했습니다. " +
                    "Windows 자격 증명 관리자에서 TERMSRV 항목을 확인하세요.");
            }

            if (!windows.Succeeded)
            {
                problems.Add(windows.Message);
            }

            // With no problems the user gets guidance for the next connection. Otherwise the
            // collected failure messages are shown instead.
            await ui.InvokeAsync(() =>
                NoticeMessage = problems.Count == 0
                    ? host + "의 로그인 정보를 초기화했습니다. " +
                      "다음 연결 때 Windows 보안 창에서 입력하고 \"기억\"을 선택하세요."
                    : string.Join(" ", problems));
        });
    }

    /// <summary>
    /// A null profile makes ConnectCoreAsync use the editor input or the list selection.
    /// </summary>
    private Task ConnectAsync() => ConnectCoreAsync(null);

    // The bulk connection runs this with an explicit profile instead of the
    // list selection, so it never disturbs what a person has highlighted.
    private Task ConnectCoreAsync(ConnectionProfile? explicitProfile)
    {
        return BusyAsync(async () =>
        {
            ClearMessages();
            ConnectionProfile? profile;
            // The profile source is chosen in order: the explicit profile, then the editor when it
            // has connection input, then the selected list item.
            if (explicitProfile is not null)
            {
                profile = explicitProfile;
            }
            else if (HasEditorConnectionInput())
            {
                // A validation failure reopens the options, focuses the faulty field and stops
                // before any attempt state is touched.
                var built = Build(Editor, generateDisplayName: true);
                if (!built.IsSuccess)
                {
                    ValidationMessage = built.Message;
                    ConnectionState = "입력 확인 필요";
                    AreOptionsVisible = true;
                    RequestValidationFocus(Editor);
                    return;
                }

                profile = built.Value;
                // An unsaved editor entry that matches a stored profile takes on its id. Missing
                // reference and user-name hint are filled from the stored profile. The
                // Windows-managed flag survives only if neither side has a reference. For example,
                // with no editor reference and stored reference "r", the result uses "r" with the
                // flag false.
                if (!Editor.ProfileId.HasValue)
                {
                    var matchingStored = MatchingStoredProfile;
                    if (matchingStored is not null)
                    {
                        profile = profile! with
                        {
                            ProfileId = matchingStored.ProfileId,
                            CredentialReference = profile!.CredentialReference ??
                                matchingStored.CredentialReference,
                            WindowsManagesHostCredential = (profile!.CredentialReference ??
                                matchingStored.CredentialReference) is null &&
                                (profile!.WindowsManagesHostCredential ||
                                 matchingStored.WindowsManagesHostCredential),
                            UserNameHint = profile.UserNameHint ?? matchingStored.UserNameHint
                        };
                    }
                }
            }
            else
            {
                profile = SelectedProfile?.Profile;
            }

            // With nothing to connect, the connection state asks for an address and name.
            if (profile is null)
            {
                ConnectionState = "컴퓨터 주소와 연결 이름을 입력하세요";
                // A hold must not outlive a connect that never launches the client.
                ReleaseFullScreenHold();
                return;
            }
            // Per-attempt state is reset before any await, so callbacks from a previous session
            // are judged against this attempt.
            sessionEndpointUri = profile.Endpoint.CanonicalUri;
            attemptProfile = profile;
            attemptLoggedIn = false;
            attemptCertificateWarningDismissed = false;
            // The user has asked for a connection; it may not be silently
            // overridden by a later crash notification.
            disconnectRequestedByUser = false;

            // A prompt happens only when a credential is needed and Windows holds none for the
            // host. A null result means the prompt was abandoned, and the attempt ends.
            if (NeedsCredentialBeforeConnect(profile) &&
                !(await HasWindowsSavedHostCredentialAsync(profile)))
            {
                var prompted = await RequestCredentialCoreAsync(
                    PlatformCredentialKind.Host, profile);
                if (prompted is null)
                {
                    ReleaseFullScreenHold();
                    return;
                }

                // The prompted profile, with its new reference, replaces both the local and the
                // recorded attempt profile.
                profile = prompted;
                attemptProfile = prompted;
            }

            // The source is linked to lifetime, so either a user cancel through
            // connectionCancellation or shutdown stops the connect. Its identity marks the current
            // attempt.
            var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            connectionCancellation = operation;
            // Pending, idle and surface-visibility properties all depend on
            // connectionCancellation, so they are raised right after it is set.
            OnPropertyChanged(nameof(IsConnectionPending));
            OnPropertyChanged(nameof(IsSessionIdle));
            OnPropertyChanged(nameof(IsIdlePlaceholderVisible));
            OnPropertyChanged(nameof(IsSessionSurfaceVisible));
            OnPropertyChanged(nameof(SessionSurfaceMaximumHeight));
            RaiseCommands();

            await ui.InvokeAsync(() =>
            {
                AreOptionsVisible = false;
                ConnectionState = "RDP 엔진 준비 중";
                RememberRecentComputer(profile);
            });

            await Task.Yield();

            bool keepPending = false;
            // activeProfileId is shared with the recent-computers code and is guarded by
            // recentGate.
            lock (recentGate)
            {
                activeProfileId = profile.ProfileId;
            }
            sessionHost = new ProfileItemViewModel(profile).Endpoint;
            sessionTabTitle = string.IsNullOrWhiteSpace(profile.DisplayName)
                ? sessionHost
                : profile.DisplayName;
            OnPropertyChanged(nameof(SessionTabTitle));
            OnPropertyChanged(nameof(WindowTitle));
            // Computed from the profile before the adjustments below, which may change its display
            // options.
            fullScreenOnLogin = profile.Options.Display.FullScreen || fullScreenHeldForConnect;
            // The order matters. The held single-monitor selection is dropped, then missing
            // monitors are filtered. The span is resolved from that result, and the desktop size
            // finally reads FullScreenSpanBounds, so the size step must follow the span
            // assignment.
            profile = WithoutSingleMonitorWhileHeld(profile);
            profile = WithAvailableMonitors(profile);
            activeDisplayOptions = profile.Options.Display;
            FullScreenSpanBounds = ResolveFullScreenSpan(profile.Options.Display);
            sessionMonitorIds = ResolveSpanMonitorIds(profile.Options.Display,
                AvailableMonitors.Select(monitor => monitor.Monitor).ToArray());
            profile = WithFullScreenDesktopSize(profile);
            // Any monitor change queued for an earlier session is cleared for this attempt.
            MonitorToggleNotice = null;
            pendingMonitorIds = null;
            monitorIdsInUse = null;
            OnPropertyChanged(nameof(HasPendingMonitorChange));
            OnPropertyChanged(nameof(SessionMonitorIds));
            try
            {
                var result = await Task.Run(
                    async () => await surface.ConnectAsync(profile, operation.Token),
                    operation.Token);
                // A failed result after this operation was cancelled, but not lifetime, is a user
                // cancel and is recorded as Cancelled rather than Failed.
                if (!result.Succeeded && operation.IsCancellationRequested && !lifetime.IsCancellationRequested)
                {
                    await ui.InvokeAsync(() => ConnectionState = "연결 요청 취소됨");
                    await CompleteRecentAsync(
                        ConnectionAttemptOutcome.Cancelled);
                    return;
                }

                // Stays true only if the connect succeeded and no later attempt or completion has
                // replaced connectionCancellation. The finally block then keeps the pending state
                // for the session's own callbacks.
                keepPending = result.Succeeded && ReferenceEquals(connectionCancellation, operation);
                await ui.InvokeAsync(() =>
                {
                    if (!result.Succeeded)
                    {
                        ConnectionState = result.Message;
                        // The error report is started without awaiting. It lists the step, the
                        // target URI and the local time of the failure.
                        errors.ShowAsync(
                            new ConnectionErrorReport(
                                result.Message,
                                string.Join(
                                    Environment.NewLine,
                                    ["단계: 연결 요청",
                                     "대상: " + profile.Endpoint.CanonicalUri,
                                     $"발생 시각: {timeProvider.GetUtcNow().ToLocalTime():yyyy-MM-dd HH:mm:ss}"])),
                            lifetime.Token);
                        return;
                    }

                    // The session may already have reported back and ended the pending state.
                    if (keepPending && ReferenceEquals(connectionCancellation, operation))
                    {
                        ConnectionState = "원격 컴퓨터 응답 대기 중";
                    }
                });
                // The recent-computer record is completed as Failed after the UI shows the error.
                if (!result.Succeeded)
                {
                    await CompleteRecentAsync(
                        ConnectionAttemptOutcome.Failed);
                }
            }
            catch (OperationCanceledException) when (operation.IsCancellationRequested && !lifetime.IsCancellationRequested)
            {
                // Cancellation of this operation that throws instead of returning is handled the
                // same way as the cancelled result above.
                await ui.InvokeAsync(() => ConnectionState = "연결 요청 취소됨");
                await CompleteRecentAsync(
                    ConnectionAttemptOutcome.Cancelled);
                return;
            }
            catch (Exception) when (!lifetime.IsCancellationRequested)
            {
                // Any other exception becomes a generic engine error. During shutdown, exceptions
                // are not caught here.
                await ui.InvokeAsync(() => ConnectionState = "로컬 RDP 엔진 오류가 발생했습니다");
                await CompleteRecentAsync(
                    ConnectionAttemptOutcome.Failed);
                return;
            }
            finally
            {
                // Unless a successful connect is still waiting for the remote side, the pending
                // state and the full-screen hold are released on every path, including the early
                // returns.
                if (!keepPending)
                {
                    FinishConnectionPending(operation);
                    ReleaseFullScreenHold();
                }
            }
        });
    }

    /// <summary>User cancel: not an error and must never surface as a crash.
    /// The window may not even have reached Connecting yet, so we record the
    /// intent here rather than waiting for a transition event.</summary>
    private Task CancelCurrentAsync()
    {
        // Set before cancelling, so any failure the cancellation causes is read as deliberate.
        disconnectRequestedByUser = true;
        // With no attempt in flight, only the flag and the state text change.
        connectionCancellation?.Cancel();
        ConnectionState = "연결 취소 요청 중";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Marks the disconnect as user-requested before asking the surface to disconnect. The session
    /// is marked inactive only after that call returns.
    /// </summary>
    private Task DisconnectAsync()
    {
        return BusyAsync(async () =>
        {
            // Deliberate, not a crash.
            disconnectRequestedByUser = true;
            await Task.Run(
                async () => await surface.DisconnectAsync(lifetime.Token),
                lifetime.Token);
            SetSessionActive(false);
            ConnectionState = "연결 해제됨";
        });
    }

    private Task ToggleFullScreenAsync()
    {
        return ApplyFullScreenAsync(!IsFullScreen);
    }

    /// <summary>
    /// Cancellation returns without changing anything. IsFullScreen changes only when the surface
    /// reports success, and a failure message is shown both as state and as a validation message.
    /// </summary>
    private async Task ApplyFullScreenAsync(bool target)
    {
        PlatformSessionResult result;
        try
        {
            result = await surface.SetFullScreenAsync(target, lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        ConnectionState = result.Message;
        if (result.Succeeded)
        {
            IsFullScreen = target;
        }
        else
        {
            ValidationMessage = result.Message;
        }
    }

    private Task ToggleOptionsAsync()
    {
        // Flips the options panel and completes synchronously, since the command expects a Task.
        AreOptionsVisible = !AreOptionsVisible;
        return Task.CompletedTask;
    }

    private Task ToggleHelpAsync()
    {
        // Flips the help panel, also completing synchronously.
        IsHelpVisible = !IsHelpVisible;
        return Task.CompletedTask;
    }

    private Task ApplyCurrentDisplaySizeAsync()
    {
        // Sizes below 200 in either dimension are ignored. For example, 1920x1080 is copied into
        // the editor and full screen is switched off.
        if (currentDisplayWidth >= 200 && currentDisplayHeight >= 200)
        {
            // Explicit resize action must not silently override fullscreen startup.
            Editor.Width = currentDisplayWidth;
            Editor.Height = currentDisplayHeight;
            Editor.FullScreen = false;
            // Editor itself is raised so bindings pick up the direct field changes.
            OnPropertyChanged(nameof(Editor));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies only to full-screen starts, whether saved or held. The size comes from the span
    /// bounds, or from the current display when there is no span.
    /// </summary>
    private ConnectionProfile WithFullScreenDesktopSize(ConnectionProfile p)
    {
        var display = p.Options.Display;
        var fullScreen = display.FullScreen || fullScreenHeldForConnect;
        if (!fullScreen)
        {
            return p;
        }

        int width;
        int height;
        var span = FullScreenSpanBounds;
        if (span is null)
        {
            width = currentDisplayWidth;
            height = currentDisplayHeight;
        }
        else
        {
            width = span.Width;
            height = span.Height;
        }

        // A size under 200 in either dimension is treated as unknown, and the profile is returned
        // unchanged.
        if (width < 200 || height < 200)
        {
            return p;
        }

        // Each dimension is capped separately. When the capped size already equals the saved one,
        // the same instance is returned without copying.
        width = Math.Min(width, MaximumDesktopDimension);
        height = Math.Min(height, MaximumDesktopDimension);
        if (width == display.Width && height == display.Height)
        {
            return p;
        }

        return p with
        {
            Options = p.Options with
            {
                Display = display with { Width = width, Height = height }
            }
        };
    }

    // While full screen is held for the connect, a single-monitor selection is
    // dropped for this attempt only. The user's selected set is never modified.
    private ConnectionProfile WithoutSingleMonitorWhileHeld(ConnectionProfile p)
    {
        // Applies only while full screen is held, the profile uses all monitors and exactly one
        // monitor is selected. That attempt then connects on a single desktop instead.
        var display = p.Options.Display;
        if (!fullScreenHeldForConnect || !display.UseAllMonitors || display.SelectedMonitors.Count != 1)
        {
            return p;
        }

        return p with
        {
            Options = p.Options with
            {
                Display = display with { UseAllMonitors = false, SelectedMonitors = [] }
            }
        };
    }

    /// <summary>A saved choice can outlive one desktop. Missing ids are removed
    /// transiently; if none survive, or the survivors no longer form a valid
    /// contiguous rectangle, keep one desktop instead of refusing to connect.</summary>
    private ConnectionProfile WithAvailableMonitors(ConnectionProfile p)
    {
        // Left unchanged when the profile is not multi-monitor, has no saved selection, or no
        // monitors are known yet.
        var display = p.Options.Display;
        if (!display.UseAllMonitors || display.SelectedMonitors.Count == 0 ||
            AvailableMonitors.Count == 0)
        {
            return p;
        }

        var available = AvailableMonitors.Select(monitor => monitor.Monitor).ToArray();
        if (MonitorSelection.Validate(available, display.SelectedMonitors).IsSuccess)
        {
            return p;
        }

        // For example, a saved selection of 1, 2 and 3 with only 1 and 2 present keeps 1 and 2 and
        // reports 3 missing. If 1 and 2 validate, the session spans them.
        var ids = available.Select(monitor => monitor.Id).ToHashSet();
        var kept = display.SelectedMonitors.Where(ids.Contains).ToArray();
        var missing = string.Join(", ", display.SelectedMonitors.Where(id => !ids.Contains(id)));
        if (kept.Length > 0 && MonitorSelection.Validate(available, kept).IsSuccess)
        {
            NoticeMessage = $"저장한 모니터 {missing}번이 지금 이 PC에 없어 나머지 모니터로 연결합니다.";
            return p with
            {
                Options = p.Options with
                {
                    Display = display with { SelectedMonitors = [.. kept] }
                }
            };
        }

        // An empty missing list means every saved monitor is present but they no longer validate
        // together, so a different notice explains the single-desktop fallback.
        NoticeMessage = missing.Length > 0
            ? $"저장한 모니터 {missing}번이 지금 이 PC에 없어 이 화면 하나로 연결합니다."
            : "저장한 모니터들이 지금 서로 맞닿아 있지 않아 이 화면 하나로 연결합니다.";
        return p with
        {
            Options = p.Options with
            {
                Display = display with { UseAllMonitors = false, SelectedMonitors = [] }
            }
        };
    }

    /// <summary>
    /// Called with the size of the current display. Values are clamped to 0 through 16384, so -5
    /// becomes 0 and 20000 becomes 16384. The size label and the apply command's can-execute state
    /// are refreshed because both read these fields.
    /// </summary>
    public void UpdateCurrentDisplaySize(int width, int height)
    {
        currentDisplayWidth = Math.Clamp(width, 0, 16384);
        currentDisplayHeight = Math.Clamp(height, 0, 16384);
        OnPropertyChanged(nameof(CurrentDisplaySizeLabel));
        ((AsyncDelegateCommand)ApplyCurrentDisplaySizeCommand).RaiseCanExecuteChanged();
    }
}
