/*
 * Asks the user for a host or gateway credential and stores the returned reference on a connection
 * profile. It also saves monitor selections as full-screen display layouts, one save at a time.
 * Both paths look profiles up in the shared list, write through the store on a worker thread, and
 * apply results through the UI dispatcher. If the profile save fails or is cancelled, the newly
 * stored credential is deleted. A replaced credential is deleted only when no profile still refers
 * to it. A small dispatcher adapter and an always-enabled command complete the file.
 */
using System.ComponentModel;
using XRemote.Abstractions;
using XRemote.App.Platform;
using Avalonia.Threading;

namespace XRemote.App.ViewModels;

public sealed partial class ShellViewModel : INotifyPropertyChanged, IDisposable, IAsyncDisposable
{
    // Asks for a host or gateway credential and stores its reference on the profile. An unsaved form
    // with connection input is saved first so the credential has a profile to belong to.
    private async Task<ConnectionProfile?> RequestCredentialCoreAsync(
        PlatformCredentialKind kind, ConnectionProfile? connecting = null, string? reason = null)
    {
        // Looks the connecting profile up again by id, so later steps use the list's copy rather
        // than the caller's snapshot.
        var known = connecting is null
            ? null
            : all.FirstOrDefault(profile => profile.ProfileId == connecting.ProfileId);
        // With no connecting profile, host prompts target CredentialTargetProfile and gateway
        // prompts target the selected profile.
        var target = known ?? (kind == PlatformCredentialKind.Host ? CredentialTargetProfile : SelectedProfile?.Profile);
        if (connecting is not null && known is null)
        {
            // The connecting profile is no longer known: never attach its credential to another one.
            target = null;
        }

        // Only host prompts can create a profile from the editor, because a gateway credential
        // needs a gateway on a profile that is already saved.
        if (target is null && kind == PlatformCredentialKind.Host && HasEditorConnectionInput())
        {
            // If the editor content does not build, its message is shown and no prompt opens.
            var built = Build(Editor, true);
            if (!built.IsSuccess)
            {
                await ui.InvokeAsync(() => ValidationMessage = built.Message);
                return null;
            }

            var created = await Task.Run(() => store.SaveAsync(built.Value!), lifetime.Token);
            if (!created.IsSuccess)
            {
                await ui.InvokeAsync(() => ShowWriteError(created));
                return null;
            }

            target = created.Value;
            // Copies the profile to a local so the UI callback uses the created profile even
            // though target is reassigned further down.
            var createdProfile = target;
            await ui.InvokeAsync(() => OnSaved(createdProfile!));
        }

        if (target is null)
        {
            return null;
        }
        // A gateway credential needs a gateway configured on the target.
        if (kind == PlatformCredentialKind.Gateway && target.Options.Gateway is null)
        {
            return null;
        }

        // For a gateway without an endpoint, the prompt gets a null host.
        var host = kind == PlatformCredentialKind.Host ? target.Endpoint.Host : target.Options.Gateway!.Endpoint?.Host;
        var userNameHint = kind == PlatformCredentialKind.Host ? target.UserNameHint : target.Options.Gateway!.UserNameHint;
        var result = await credentials.RequestAsync(
            new PlatformCredentialPromptRequest(target.ProfileId, kind, target.DisplayName, host, userNameHint, reason),
            lifetime.Token);
        // A prompt that ends without saving is reported to the user, and the profile is left
        // unchanged.
        if (!result.IsSaved)
        {
            await ui.InvokeAsync(() => ShowCredentialPromptResult(result));
            return null;
        }

        // Fetches the newest copy of the target, because the prompt may have stayed open while the
        // profile was edited. If the profile has left the list, the prompted copy is used.
        lock (profilesGate)
        {
            var current = target;
            target = all.FirstOrDefault(profile => profile.ProfileId == current.ProfileId) ?? current;
        }

        if (kind == PlatformCredentialKind.Gateway && target.Options.Gateway is null)
        {
            // The gateway was removed while the prompt was open; the new credential has no owner.
            await CleanupNewCredentialAsync(result.CredentialReference);
            return null;
        }

        // Keeps the reference being replaced so it can be deleted after the new one is saved.
        var oldReference = kind == PlatformCredentialKind.Host
            ? target.CredentialReference
            : target.Options.Gateway!.CredentialReference;
        // A gateway credential switches its source to Stored. A host credential clears
        // WindowsManagesHostCredential, so the stored credential is used instead.
        var updated = kind != PlatformCredentialKind.Host
            ? target with
            {
                Options = target.Options with
                {
                    Gateway = target.Options.Gateway! with
                    {
                        UserNameHint = result.UserNameHint,
                        CredentialReference = result.CredentialReference,
                        CredentialSource = GatewayCredentialSource.Stored,
                    }
                },
                UpdatedAtUtc = DateTimeOffset.UtcNow
            }
            : target with
            {
                UserNameHint = result.UserNameHint,
                CredentialReference = result.CredentialReference,
                WindowsManagesHostCredential = false,
                UpdatedAtUtc = DateTimeOffset.UtcNow
            };

        Result<ConnectionProfile> saved;
        try
        {
            // Every path where the save does not succeed deletes the new credential, so no stored
            // secret is left without an owner.
            saved = await Task.Run(() => store.SaveAsync(updated), lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            await CleanupNewCredentialAsync(result.CredentialReference);
            // Cancellation is rethrown after cleanup, so callers still see the shutdown.
            throw;
        }
        catch (Exception)
        {
            var cleanup = await CleanupNewCredentialAsync(result.CredentialReference);
            // A thrown failure has no Result, so null is reported together with the cleanup
            // outcome.
            await ui.InvokeAsync(() => ReportCredentialSaveFailure(null, cleanup));
            return null;
        }

        if (!saved.IsSuccess)
        {
            var cleanup = await CleanupNewCredentialAsync(result.CredentialReference);
            await ui.InvokeAsync(() => ReportCredentialSaveFailure(saved, cleanup));
            return null;
        }

        // The saved profile is applied before the old credential is deleted. A failed delete
        // therefore never undoes a save that succeeded.
        await ui.InvokeAsync(() => OnSaved(saved.Value!));

        // The replaced credential goes only when no other profile still points at it.
        if (!string.IsNullOrWhiteSpace(oldReference)
            && !string.Equals(oldReference, result.CredentialReference, StringComparison.Ordinal)
            && !all.Any(profile =>
                string.Equals(profile.CredentialReference, oldReference, StringComparison.Ordinal)
                || string.Equals(profile.Options.Gateway?.CredentialReference, oldReference, StringComparison.Ordinal)))
        {
            // CancellationToken.None lets this delete finish even when the lifetime token has been
            // cancelled. A failed delete is only reported, and the saved profile is still
            // returned.
            var oldCleanup = await credentials.DeleteReferenceAsync(oldReference, CancellationToken.None);
            if (!oldCleanup.Succeeded)
            {
                await ui.InvokeAsync(() => ReportCredentialCleanupFailure(oldCleanup));
            }
        }

        return saved.Value;
    }

    public async Task SaveMonitorSelectionAsync(Guid profileId)
    {
        try
        {
            await monitorSaveGate.WaitAsync(lifetime.Token);
            try
            {
                // Takes the pending ids and clears them in one atomic step. Each request is
                // written at most once, and a request that arrives later is left for the follow-up
                // pass.
                var ids = Interlocked.Exchange(ref monitorSaveRequest, null);
                if (ids is null)
                {
                    // The ids were already taken by an earlier run, so there is nothing to write.
                    return;
                }

                ConnectionProfile? basis;
                lock (profilesGate)
                {
                    basis = all.FirstOrDefault(profile => profile.ProfileId == profileId);
                }
                Result<ConnectionProfile>? attempt = null;
                // Makes at most two attempts. For example, if pass 0 hits a conflict, the profile
                // is reloaded and pass 1 saves on top of it. If pass 1 also conflicts, the loop
                // ends and attempt holds that failure. A missing profile ends the loop before any
                // attempt is made.
                for (var pass = 0; pass < 2 && basis is not null; pass++)
                {
                    // The list is rebuilt on each pass so a retry never reuses the previous pass's
                    // instance.
                    var selected = new SettingList<int>();
                    foreach (var id in ids)
                    {
                        selected.Add(id);
                    }
                    // A monitor selection is saved as a full-screen layout over the selected monitors.
                    var snapshot = basis.Options.Display with
                    {
                        FullScreen = true,
                        UseAllMonitors = true,
                        SpanMonitors = false,
                        SelectedMonitors = selected,
                    };
                    var updated = basis with
                    {
                        Options = basis.Options with { Display = snapshot },
                        UpdatedAtUtc = timeProvider.GetUtcNow()
                    };
                    attempt = await Task.Run(() => store.SaveAsync(updated), lifetime.Token);
                    // Only a conflict is retried. Any other failure ends the loop at once.
                    if (attempt.IsSuccess || attempt.Failure != FailureKind.Conflict)
                    {
                        break;
                    }
                    // Another writer won; rebase once on the stored copy.
                    var current = await Task.Run(() => store.GetAsync(profileId, lifetime.Token), lifetime.Token);
                    // If the reload fails, basis becomes null, the loop ends, and the failure is
                    // reported.
                    basis = current.IsSuccess ? current.Value : null;
                }
                if (attempt is not null && attempt.IsSuccess && attempt.Value is { } stored)
                {
                    await ui.InvokeAsync(() =>
                    {
                        lock (profilesGate)
                        {
                            // The saved profile is applied under profilesGate so readers of the list
                            // never see it half applied.
                            OnSaved(stored);
                        }
                        CommitEditorState();
                    });
                }
                else
                {
                    // This also covers a profile that was gone before the first attempt, when
                    // attempt is still null.
                    await ui.InvokeAsync(() => ReportMonitorSaveFailure(profileId));
                }
            }
            finally
            {
                // Release can throw because the gate may already be disposed during shutdown. That
                // case is ignored here, so it cannot hide the save's outcome.
                try
                {
                    monitorSaveGate.Release();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            // Ids requested while the save was writing get one more pass, so the newest value wins.
            if (Volatile.Read(ref monitorSaveRequest) is not null)
            {
                // Runs again after the gate is released, so the recursive call can enter the gate
                // and write the latest ids.
                await SaveMonitorSelectionAsync(profileId);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
            // Shutting down: there is nothing left to save.
        }
        catch (ObjectDisposedException) when (lifetime.IsCancellationRequested)
        {
            // Shutting down: the gate is already gone.
        }
    }
}

/// <summary>
/// Runs the action on Avalonia's UI thread, and the returned task completes only after the action
/// has run there.
/// </summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public async Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        await Dispatcher.UIThread.InvokeAsync(action);
    }
}

/// <summary>
/// A command that is always enabled and passes its parameter to the delegate. Because the enabled
/// state never changes, the CanExecuteChanged accessors do nothing.
/// </summary>
internal sealed class ParameterCommand(Action<object?> execute) : System.Windows.Input.ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => execute(parameter);
}
