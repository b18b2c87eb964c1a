/*
 * Builds a fixed ten-item manual checklist stamped with the discovered environment, merges
 * operator outcomes into it, and writes the result as size-capped camelCase JSON. The Definitions
 * table is the schema: every artifact must hold exactly those items, in that order, with the same
 * text. Merge checks the whole outcome batch before building a new artifact. A NotRun item carries
 * no hash and no reason. Any other status needs a lowercase hex SHA-256, and Pass carries no
 * reason while every other status needs one of the fixed reason codes.
 */
using System.Text.Json;
namespace XRemote.Windows.Validation;
public sealed record ManualValidationOutcome(string Id, ManualValidationStatus Status, string EvidenceSha256, string? ReasonCode = null);
/// <summary>
/// ValidateArtifactShape accepts only SchemaVersion 1, with Items matching Definitions one for one.
/// </summary>
public sealed record ManualValidationArtifact(int SchemaVersion, ManualValidationEnvironment Environment, IReadOnlyList<ManualValidationItem> Items, bool Truncated = false);
/// <summary>Builds operator checklists and merges hash-bound manual results without fabricating device assertions.</summary>
public sealed class WindowsManualValidationRunner(IWindowsValidationEnvironmentSource? source = null) {
    public const int MaximumArtifactBytes = 128 * 1024;
    private static readonly HashSet<string> FailureReasonCodes = new(StringComparer.Ordinal) { "assertion-failed", "device-unavailable", "policy-blocked", "environment-unavailable", "operator-cancelled" };
    /// <summary>
    /// With no injected source, Discover goes through the native Windows probes.
    /// </summary>
    private readonly IWindowsValidationEnvironmentSource source = source ?? new NativeWindowsValidationEnvironmentSource();
    /// <summary>
    /// Items are compared by index with exact string equality, so rewording, reordering or adding
    /// an entry makes any earlier artifact fail validation.
    /// </summary>
    private static readonly (string Id, string Feature, string Checklist)[] Definitions = [
        ("monitors-dpi", "모니터/DPI", "서로 다른 DPI 모니터로 창을 이동하고 HWND bounds, 선명도, 동적 해상도와 선택 ID를 확인한다."),
        ("camera", "카메라", "명시적으로 선택한 카메라만 원격 세션에 표시되고 해제 후 제거되는지 확인한다."),
        ("audio", "오디오", "재생/녹음 각 모드와 disabled 상태를 서버 정책별로 확인한다."),
        ("printer", "프린터", "선택 정책과 Easy Print 결과, 연결 해제 뒤 queue 정리를 확인한다."),
        ("drive", "드라이브", "고정/이동식 드라이브 노출 범위와 public mode 비지속성을 확인한다."),
        ("smartcard", "스마트 카드", "리더/미들웨어/서버 정책에서 인증 및 세션 종료 정리를 확인한다."),
        ("com-port", "COM 포트", "허용한 직렬 포트만 원격에 생성되고 데이터 방향 및 종료 정리를 확인한다."),
        ("gateway", "RD Gateway", "TLS ID, 인증 방식, bypass, 별도 자격 증명과 실패 분류를 확인한다."),
        ("remoteapp", "RemoteApp", "게시 앱 시작, 인수 정책, 보안 확인, 종료와 로컬 창 수명주기를 확인한다."),
        ("security-modes", "보안 모드", "NLA, Restricted Admin, Remote Credential Guard를 정책별로 확인하고 약한 fallback이 없는지 확인한다.")
    ];
    /// <summary>
    /// Each item starts as NotRun with a null hash and reason, the only NotRun form that validation
    /// accepts, and the environment is discovered again on every call.
    /// </summary>
    public ManualValidationArtifact CreateChecklist() => new(1, source.Discover(), [.. Definitions.Select(value => new ManualValidationItem(value.Id, value.Feature, value.Checklist, ManualValidationStatus.NotRun, null, null))], false);
    public ManualValidationArtifact Merge(ManualValidationArtifact checklist, IEnumerable<ManualValidationOutcome> outcomes) {
        ArgumentNullException.ThrowIfNull(checklist);
        ArgumentNullException.ThrowIfNull(outcomes);
        ValidateArtifactShape(checklist);
        // Materialized once, so the caller's sequence is enumerated only a single time across all
        // the checks below.
        var values = outcomes.ToArray();
        // Ids are compared ordinally, so "Camera" and "camera" count as different ids, and
        // "Camera" then fails the known-id check.
        if (values.GroupBy(value => value.Id, StringComparer.Ordinal).Any(group => group.Count() != 1)) throw new ArgumentException("Duplicate validation outcome.", nameof(outcomes));
        var known = checklist.Items.Select(value => value.Id).ToHashSet(StringComparer.Ordinal);
        if (values.Any(value => !known.Contains(value.Id))) throw new ArgumentException("Unknown validation item.", nameof(outcomes));
        foreach (var value in values) {
            // An outcome cannot reset an item to NotRun; a hash of 64 lowercase hex characters
            // passes, while uppercase hex or 63 characters throws.
            if (value.Status == ManualValidationStatus.NotRun || !IsSha256(value.EvidenceSha256)) throw new ArgumentException("Manual pass/fail/blocked requires a SHA-256 evidence hash.", nameof(outcomes));
            // Pass must have a null reason; for any other status, "device-unavailable" is
            // accepted, but null or an unlisted code throws.
            if (value.Status == ManualValidationStatus.Pass ? value.ReasonCode is not null : value.ReasonCode is null || !FailureReasonCodes.Contains(value.ReasonCode)) throw new ArgumentException("Pass has no reason code; fail/blocked requires a fixed reason code.", nameof(outcomes));
        }
        var byId = values.ToDictionary(value => value.Id, StringComparer.Ordinal);
        // Items with no outcome keep their current state, including results from an earlier merge,
        // and the with-expressions build new records.
        return checklist with { Items = [.. checklist.Items.Select(item => byId.TryGetValue(item.Id, out var outcome) ? item with { Status = outcome.Status, EvidenceSha256 = outcome.EvidenceSha256, ReasonCode = outcome.ReasonCode } : item)] };
    }
    public byte[] ToBoundedJson(ManualValidationArtifact artifact) {
        ValidateArtifactShape(artifact);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(artifact, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        // Output larger than 131072 bytes throws instead of being cut short.
        return bytes.Length <= MaximumArtifactBytes ? bytes : throw new InvalidOperationException("Manual validation artifact exceeded its bounded schema.");
    }
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(ch => ch is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static void ValidateArtifactShape(ManualValidationArtifact artifact) {
        if (artifact.SchemaVersion != 1
            || artifact.Items.Count != Definitions.Length
            || artifact.Environment.OsVersion.Length is < 1 or > 32
            || artifact.Environment.OsVersion.Any(ch => ch is not (>= '0' and <= '9') and not '.')
            || artifact.Environment.OsBuild < 0
            || !Enum.IsDefined(artifact.Environment.ControlGeneration)) throw new ArgumentException("Manual validation artifact shape is invalid.", nameof(artifact));
        // The count check above guarantees that Items[index] stays in range here.
        for (var index = 0; index < Definitions.Length; index++) {
            var item = artifact.Items[index];
            var expected = Definitions[index];
            if (item.Id != expected.Id || item.Feature != expected.Feature || item.OperatorChecklist != expected.Checklist)
                throw new ArgumentException("Manual validation item is invalid.", nameof(artifact));
            // Applies Merge's status rules to the stored items, so an artifact that did not come
            // through Merge must still obey them.
            if (item.Status == ManualValidationStatus.NotRun ? item.EvidenceSha256 is not null || item.ReasonCode is not null
                : !IsSha256(item.EvidenceSha256) || (item.Status == ManualValidationStatus.Pass
                    ? item.ReasonCode is not null
                    : item.ReasonCode is null || !FailureReasonCodes.Contains(item.ReasonCode)))
                throw new ArgumentException("Manual validation item is invalid.", nameof(artifact));
        }
    }
}
