/*
 * These methods delete a connection profile, reconnect a session with a pending monitor selection,
 * and remove a stored host or gateway credential. Store calls run through Task.Run with the
 * lifetime token, and visible state changes go through ui.InvokeAsync. The shared profile list is
 * read or changed only under profilesGate. Secure-store cleanup happens only after the profile
 * store reports success.
 */
using System.ComponentModel;
using XRemote.Abstractions;
using XRemote.App.Platform;

namespace XRemote.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    public async Task DeleteProfileAsync(ConnectionProfile p)
    {
        // The profile's UpdatedAtUtc travels with the id, and a Conflict failure gets its own
        // status text instead of the generic one.
        Result<bool> result =
            await Task.Run(
                () => store.DeleteAsync(p.ProfileId, p.UpdatedAtUtc, lifetime.Token),
                lifetime.Token);

        await ui.InvokeAsync(() =>
        {
            if (!result.IsSuccess)
            {
                ValidationMessage = result.Message;
                ConnectionState = result.Failure == FailureKind.Conflict
                    ? "삭제 충돌"
                    : "삭제 실패";
                return;
            }

            lock (profilesGate)
            {
                all.RemoveAll(x => x.ProfileId == p.ProfileId);
            }

            unknownRdpEntries.Remove(p.ProfileId);
            Filter();
            Editor = new();
            ConnectionState = "프로필 삭제됨";
        });
        // This runs only after the UI callback has finished, so any credential cleanup sees the
        // list without the deleted profile.
        if (result.IsSuccess) await DeleteOrphanedCredentialsAsync(p);
    }

    private async Task ApplyMonitorRestartAsync()
    {
        // The method does nothing unless monitor ids are pending, an active session has an attempt
        // profile, and nothing else is busy.
        if (!HasPendingMonitorChange || pendingMonitorIds is not { } pendingIds)
            return;

        ConnectionProfile? attempted = attemptProfile;
        if (attempted is null || !IsSessionActive)
            return;

        if (IsBusy)
            return;

        // Awaiting the pending monitor save first lets the lookup below read the most recently
        // stored copy.
        await monitorSaveTask;

        ConnectionProfile? latest;
        lock (profilesGate)
        {
            // The stored copy wins; if it has been removed, the profile of the running attempt is
            // used.
            latest = all.FirstOrDefault(x => x.ProfileId == attempted.ProfileId) ?? attempted;
        }

        // Full screen is forced across the chosen monitors with spanning off, so pending ids {0,
        // 2} become SelectedMonitors [0, 2].
        DisplayOptions display = latest.Options.Display with
        {
            FullScreen = true,
            UseAllMonitors = true,
            SpanMonitors = false,
            SelectedMonitors = [.. pendingIds]
        };
        ConnectionProfile updated = latest with
        {
            Options = latest.Options with { Display = display }
        };

        MonitorToggleNotice = null;
        // The rebuilt profile goes straight to ConnectCoreAsync and is not saved here.
        await DisconnectAsync();
        await ConnectCoreAsync(updated);
    }

    public async Task DeleteStoredCredentialAsync(PlatformCredentialKind kind)
    {
        // Host credentials prefer CredentialTargetProfile. Gateway credentials read the reference
        // from the selected profile's gateway options.
        ConnectionProfile? profile = kind == PlatformCredentialKind.Host
            ? CredentialTargetProfile ?? SelectedProfile?.Profile
            : SelectedProfile?.Profile;
        string? reference = kind != PlatformCredentialKind.Host
            ? profile?.Options.Gateway?.CredentialReference
            : profile?.CredentialReference;
        if (profile is null || string.IsNullOrWhiteSpace(reference)) return;
        if (!await confirmation.ConfirmAsync(
            "원격 데스크톱 연결",
            kind == PlatformCredentialKind.Host
                ? "이 컴퓨터에 대해 저장된 자격 증명을 삭제하시겠습니까?"
                : "RD Gateway에 대해 저장된 자격 증명을 삭제하시겠습니까?",
            "예",
            lifetime.Token))
        {
            return;
        }

        // Gateway cannot be null on this branch, because reference came from it and was checked to
        // be non-blank. Its source falls back to Ask.
        ConnectionProfile updated = kind != PlatformCredentialKind.Host
            ? profile with
            {
                Options = profile.Options with
                {
                    Gateway = profile.Options.Gateway! with
                    {
                        CredentialReference = null,
                        CredentialSource = GatewayCredentialSource.Ask
                    }
                },
                UpdatedAtUtc = DateTimeOffset.UtcNow
            }
            : profile with
            {
                CredentialReference = null,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };
        // The old UpdatedAtUtc is sent along so the store can compare it with its stored copy.
        Result<ConnectionProfile> saved = await Task.Run(() =>
            store.SaveAsync(updated, profile.UpdatedAtUtc, lifetime.Token), lifetime.Token);
        if (!saved.IsSuccess)
        {
            await ui.InvokeAsync(() =>
            {
                ValidationMessage = saved.Message;
                ConnectionState = "자격 증명 참조 삭제 실패";
            });
            return;
        }
        await ui.InvokeAsync(() =>
        {
            Upsert(saved.Value);
            Editor = ProfileEditorViewModel.From(saved.Value);
            ValidationMessage = null;
            ConnectionState = "자격 증명 삭제됨";
        });
        // The secure-store entry is kept while another connection's host or gateway still uses it.
        lock (profilesGate)
        {
            if (all.Any(x => x.CredentialReference == reference || x.Options.Gateway?.CredentialReference == reference))
                return;
        }
        // CancellationToken.None lets cleanup finish even while the view model is shutting down.
        // Any exception becomes a failed result that is shown as a notice.
        PlatformCredentialDeleteResult deleted;
        try
        {
            deleted = await credentials.DeleteReferenceAsync(reference, CancellationToken.None);
        }
        catch (Exception)
        {
            deleted = new(
                false,
                "보안 저장소 항목 정리에 실패했습니다. Windows 자격 증명 관리자에서 해당 xRemote 항목을 확인하세요.");
        }
        if (!deleted.Succeeded)
            await ui.InvokeAsync(() => NoticeMessage = deleted.Message);
    }
}
