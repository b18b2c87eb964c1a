/*
 * Stores a list of ConnectionProfile records in one versioned JSON file. Each public operation
 * holds a one-slot semaphore around a private load and, for changes, a private write through a
 * temporary file and move. Loading yields an empty document when the file is absent and reports a
 * different store version as SchemaUnsupported without touching the file. It also strips
 * RecentConnection from public-mode profiles and rewrites the file when it did, and it reports
 * duplicate IDs or any profile failing ProfileValidator as DataCorrupt. Save and delete reload the
 * whole document, apply an optional UpdatedAtUtc concurrency check, change the list in memory and
 * write the full document back.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using XRemote.Abstractions;

namespace XRemote.Core;

/// <summary>
/// UI와 보안 계약만 참조하는 JSON 프로필 저장소입니다.
/// 쓰기는 임시 파일 후 원자적 교체만 수행하고 지원하지 않는 스키마를 덮어쓰지 않습니다.
/// </summary>
public sealed class JsonProfileStore : IProfileStore, IDisposable
{
    private const int StoreVersion = 1;
    private readonly string _path;
    /// <summary>
    /// SemaphoreSlim is not reentrant, so the private LoadAsync and WriteAsync never take it and
    /// rely on the public caller already holding it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public JsonProfileStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("저장 경로가 필요합니다.", nameof(path));
        _path = Path.GetFullPath(path);
    }

    /// <summary>
    /// A file without a "profiles" property loads as an empty list, and one without "storeVersion"
    /// counts as the current version.
    /// </summary>
    public sealed class ProfileDocument
    {
        public int StoreVersion { get; init; } = JsonProfileStore.StoreVersion;
        public List<ConnectionProfile> Profiles { get; init; } = [];
    }

    public async Task<Result<IReadOnlyList<ConnectionProfile>>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var loaded = await LoadAsync(cancellationToken).ConfigureAwait(false);
            // The result is a sorted copy ordered by DisplayName, case-insensitive ordinal; the
            // order inside the file stays insertion order.
            return loaded.IsSuccess
                ? Result<IReadOnlyList<ConnectionProfile>>.Success(loaded.Value.Profiles
                    .OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray())
                : Result<IReadOnlyList<ConnectionProfile>>.Fail(loaded.Failure!.Value,
                    loaded.Message);
        }
        finally { _gate.Release(); }
    }

    public async Task<Result<ConnectionProfile>> GetAsync(Guid profileId,
        CancellationToken cancellationToken = default)
    {
        // The gate is not taken here because ListAsync takes it, and waiting twice on a one-slot
        // semaphore would block forever.
        var listed = await ListAsync(cancellationToken).ConfigureAwait(false);
        if (!listed.IsSuccess)
        {
            return Result<ConnectionProfile>.Fail(listed.Failure!.Value, listed.Message);
        }
        // LoadAsync already rejects duplicate IDs as corrupt, so SingleOrDefault sees at most one
        // match and does not throw.
        var profile = listed.Value.SingleOrDefault(p => p.ProfileId == profileId);
        return profile is null
            ? Result<ConnectionProfile>.Fail(FailureKind.ProfileNotFound, "프로필을 찾을 수 없습니다.")
            : Result<ConnectionProfile>.Success(profile);
    }

    public async Task<Result<ConnectionProfile>> SaveAsync(ConnectionProfile profile,
        DateTimeOffset? expectedUpdatedAtUtc = null, CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate, and its failed Result is returned unchanged.
        var validation = ProfileValidator.Validate(profile);
        if (!validation.IsSuccess) return validation;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var loaded = await LoadAsync(cancellationToken).ConfigureAwait(false);
            if (!loaded.IsSuccess)
            {
                return Result<ConnectionProfile>.Fail(loaded.Failure!.Value, loaded.Message);
            }
            var index = loaded.Value.Profiles.FindIndex(p => p.ProfileId == profile.ProfileId);
            // With an expected timestamp the profile must already exist with exactly that
            // UpdatedAtUtc. For example, passing a timestamp for a new ID gives Conflict because
            // index is -1. Without one the call inserts or replaces unconditionally, and the store
            // never changes UpdatedAtUtc itself.
            if (expectedUpdatedAtUtc is not null && (index < 0 ||
                loaded.Value.Profiles[index].UpdatedAtUtc != expectedUpdatedAtUtc.Value))
            {
                return Result<ConnectionProfile>.Fail(FailureKind.Conflict,
                    "프로필이 다른 작업에서 변경되었습니다.");
            }
            // A new profile is appended at the end, while an existing one keeps its position in
            // the file.
            if (index < 0) loaded.Value.Profiles.Add(profile);
            else loaded.Value.Profiles[index] = profile;

            // The document is reloaded on every call, so if this write fails the in-memory change
            // is simply dropped and the file keeps its previous contents.
            var written = await WriteAsync(loaded.Value, cancellationToken).ConfigureAwait(false);
            return written.IsSuccess ? Result<ConnectionProfile>.Success(profile)
                : Result<ConnectionProfile>.Fail(
                    written.Failure!.Value, written.Message);
        }
        finally { _gate.Release(); }
    }

    public async Task<Result<bool>> DeleteAsync(Guid profileId,
        DateTimeOffset? expectedUpdatedAtUtc = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var loaded = await LoadAsync(cancellationToken).ConfigureAwait(false);
            if (!loaded.IsSuccess)
                return Result<bool>.Fail(loaded.Failure!.Value, loaded.Message);
            // A missing profile gives ProfileNotFound even when no timestamp is supplied, so
            // deleting twice fails the second time.
            var profile = loaded.Value.Profiles.SingleOrDefault(p => p.ProfileId == profileId);
            if (profile is null)
            {
                return Result<bool>.Fail(FailureKind.ProfileNotFound, "프로필을 찾을 수 없습니다.");
            }
            if (expectedUpdatedAtUtc is not null && profile.UpdatedAtUtc != expectedUpdatedAtUtc.Value)
            {
                return Result<bool>.Fail(FailureKind.Conflict,
                    "프로필이 다른 작업에서 변경되었습니다.");
            }
            loaded.Value.Profiles.Remove(profile);
            return await WriteAsync(loaded.Value, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task<Result<ProfileDocument>> LoadAsync(CancellationToken cancellationToken)
    {
        // An absent file is not created here; the first successful write creates it.
        if (!File.Exists(_path)) return Result<ProfileDocument>.Success(new ProfileDocument());
        try
        {
            // The using declaration disposes this stream again at scope exit, which has no effect
            // once the explicit dispose below has closed it.
            await using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var document = await JsonSerializer.DeserializeAsync<ProfileDocument>(
                stream, _json, cancellationToken).ConfigureAwait(false);
            if (document is null) return Corrupt();
            // An unknown version returns before any write, so a file from a different schema is
            // never overwritten by this store.
            if (document.StoreVersion != StoreVersion)
                return Result<ProfileDocument>.Fail(FailureKind.SchemaUnsupported,
                    "지원하지 않는 저장소 스키마입니다.");
            bool changed = false;
            for (var i = 0; i < document.Profiles.Count; i++)
            {
                var p = document.Profiles[i];
                // Only public-mode profiles that still carry a RecentConnection are replaced, each
                // by a copy with that field cleared.
                if (!p.Options.Session.PublicMode || p.RecentConnection is null) continue;
                document.Profiles[i] = p with { RecentConnection = null };
                changed = true;
            }
            // For example, three profiles sharing two distinct IDs give 2 against 3, so the file
            // is corrupt. This check runs after the scrub and before any rewrite, so a corrupt
            // file is never rewritten.
            bool structurallyCorrupt =
                document.Profiles.Select(p => p.ProfileId).Distinct().Count() !=
                document.Profiles.Count || document.Profiles.Any(p =>
                    !ProfileValidator.Validate(p).IsSuccess);
            if (structurallyCorrupt) return Corrupt();
            // Public-mode profiles lost their stored history above; rewrite the file
            // right away so the disk no longer holds it.
            if (changed)
            {
                // This write also runs during ListAsync and GetAsync, so a plain read can fail
                // with a write error. The read stream is closed first, so the move can replace the
                // file it read.
                await stream.DisposeAsync().ConfigureAwait(false);
                var rewritten = await WriteAsync(document, cancellationToken)
                    .ConfigureAwait(false);
                // A failed rewrite fails the whole load, so the caller gets the write error
                // instead of the scrubbed profiles.
                if (!rewritten.IsSuccess)
                    return Result<ProfileDocument>.Fail(rewritten.Failure!.Value,
                        rewritten.Message);
            }
            return Result<ProfileDocument>.Success(document);
        }
        catch (JsonException) { return Corrupt(); }
        catch (IOException) { return Result<ProfileDocument>.Fail(FailureKind.LocalApiFailure,
            "프로필 저장소를 읽을 수 없습니다."); }
        catch (UnauthorizedAccessException) { return Result<ProfileDocument>.Fail(
            FailureKind.LocalApiFailure, "프로필 저장소 접근이 거부되었습니다."); }
    }

    private async Task<Result<bool>> WriteAsync(ProfileDocument document,
        CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        // The temporary name takes the form "." plus the file name, a 32-hex-digit GUID and
        // ".tmp", in the target's own directory.
        var temporary = Path.Combine(directory,
            $".{Path.GetFileName(_path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, document, _json, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            // Overwrite replaces the existing store file, so readers see either the old document
            // or the new one.
            File.Move(temporary, _path, overwrite: true);
            return Result<bool>.Success(true);
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { return Result<bool>.Fail(FailureKind.LocalApiFailure,
            "프로필 저장소를 원자적으로 기록할 수 없습니다."); }
        catch (UnauthorizedAccessException) { return Result<bool>.Fail(
            FailureKind.LocalApiFailure, "프로필 저장소 쓰기가 거부되었습니다."); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Both unparseable JSON and structural problems such as duplicate IDs or invalid profiles come
    /// back as this same DataCorrupt result.
    /// </summary>
    private static Result<ProfileDocument> Corrupt() => Result<ProfileDocument>.Fail(
        FailureKind.DataCorrupt, "프로필 저장소가 손상되었습니다.");

    public void Dispose() => _gate.Dispose();
}
