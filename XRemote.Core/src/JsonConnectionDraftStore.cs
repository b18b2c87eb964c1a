/*
 * Keeps one ConnectionDraft in a versioned JSON file at a fixed path, and a one-slot semaphore
 * lets only one load or save run at a time per instance. Loading returns success with null when
 * the file is absent. Unreadable JSON, a wrong store version or a draft that fails the length and
 * control-character checks all become a DataCorrupt failure. Saving validates first, writes a
 * uniquely named hidden temporary file beside the target, flushes it, then moves it over the
 * target, so the target is replaced whole. I/O and access errors become LocalApiFailure results,
 * while cancellation propagates as an exception.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using XRemote.Abstractions;

namespace XRemote.Core;

/// <summary>마지막 exact endpoint와 최근 목록만 갖는 도메인 독립 로컬 저장소입니다.</summary>
public sealed class JsonConnectionDraftStore : IConnectionDraftStore, IDisposable
{
    private const int StoreVersion = 1;
    private readonly string path;
    /// <summary>
    /// Only this instance's calls are serialized; a second store object on the same path has its
    /// own semaphore.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and null properties
    /// are left out when writing.
    /// </summary>
    private readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public JsonConnectionDraftStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("저장 경로가 필요합니다.", nameof(path));
        // The path is made absolute once here, so a relative path is resolved against the current
        // directory at construction time.
        this.path = Path.GetFullPath(path);
    }
    public async Task<Result<ConnectionDraft?>> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits before the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(path)) return Result<ConnectionDraft?>.Success(null);
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var document = await JsonSerializer.DeserializeAsync<DraftDocument>(stream, json,
                cancellationToken).ConfigureAwait(false);
            // A null draft also fails IsValid, so a file holding only a version number still
            // counts as corrupt.
            if (document is null || document.StoreVersion != StoreVersion || !IsValid(document.Draft))
                return Corrupt();
            return Result<ConnectionDraft?>.Success(document.Draft);
        }
        catch (JsonException) { return Corrupt(); }
        catch (IOException) { return Result<ConnectionDraft?>.Fail(FailureKind.LocalApiFailure,
            "마지막 연결 입력을 읽을 수 없습니다."); }
        catch (UnauthorizedAccessException) { return Result<ConnectionDraft?>.Fail(
            FailureKind.LocalApiFailure, "마지막 연결 입력 접근이 거부되었습니다."); }
        finally { gate.Release(); }
    }
    public async Task<Result<bool>> SaveAsync(ConnectionDraft draft,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Validation runs before the gate is taken, so rejected input never waits behind another
        // operation.
        if (!IsValid(draft)) return Result<bool>.Fail(FailureKind.InvalidInput, "마지막 연결 입력이 허용 범위를 벗어났습니다.");
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var directory = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(directory);
            // For a target named drafts.json this gives ".drafts.json." plus 32 hex digits plus
            // ".tmp", in the same directory, so the final move stays a rename within that
            // directory.
            var temporary = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
            // The inner finally deletes the temporary file whenever the move did not happen,
            // including on cancellation; after a successful move the name no longer exists.
            try
            {
                // CreateNew throws instead of reusing an existing file, and WriteThrough asks the
                // OS to write past its cache.
                await using (var stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 4096,
                    FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await JsonSerializer.SerializeAsync(stream, new DraftDocument { Draft = draft },
                        json, cancellationToken).ConfigureAwait(false);
                    await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                }
                // Overwrite replaces an existing draft file; on failure the previous file is left
                // as it was.
                File.Move(temporary, path, true);
                return Result<bool>.Success(true);
            }
            catch (OperationCanceledException) { throw; }
            catch (IOException) { return Result<bool>.Fail(FailureKind.LocalApiFailure,
                "마지막 연결 입력을 기록할 수 없습니다."); }
            catch (UnauthorizedAccessException) { return Result<bool>.Fail(
                FailureKind.LocalApiFailure, "마지막 연결 입력 쓰기가 거부되었습니다."); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Every string field must be non-null, within its cap and free of control characters; for
    /// example a 129-character DisplayName, or one containing a tab, fails. The recent list must be
    /// non-null, hold at most MaxRecentEndpoints entries and contain no empty entry.
    /// </summary>
    private static bool IsValid(ConnectionDraft? draft) =>
        draft is { SchemaVersion: ConnectionDraft.CurrentSchemaVersion } &&
        Safe(draft.DisplayName, 128) && Safe(draft.EndpointInput, 2048) &&
        Safe(draft.UserNameHint, 512) && Safe(draft.Domain, 256) &&
        draft.RecentEndpoints is { Count: <= ConnectionDraft.MaxRecentEndpoints } recent && recent.All(endpoint =>
            Safe(endpoint, 2048) && endpoint.Length > 0);
    /// <summary>
    /// Length counts UTF-16 code units, and null fails, so optional fields must be stored as empty
    /// strings.
    /// </summary>
    private static bool Safe(string? value, int maximum) =>
        value is not null && value.Length <= maximum && !value.Any(char.IsControl);
    private static Result<ConnectionDraft?> Corrupt() =>
        Result<ConnectionDraft?>.Fail(FailureKind.DataCorrupt, "마지막 연결 입력 저장소가 손상되었습니다.");
    public void Dispose() => gate.Dispose();
    public sealed class DraftDocument
    {
        public ConnectionDraft? Draft { get; init; }
        /// <summary>
        /// A file with no storeVersion property keeps this default, the current StoreVersion, and
        /// passes the version check.
        /// </summary>
        public int StoreVersion { get; init; } = JsonConnectionDraftStore.StoreVersion;
    }
}
