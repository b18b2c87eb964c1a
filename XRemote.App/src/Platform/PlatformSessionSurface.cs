using XRemote.Abstractions;

namespace XRemote.App.Platform;

public sealed record PlatformAppliedSettingsSnapshot(
    string Stage,
    IReadOnlyList<PlatformAppliedSetting> Settings);

public sealed record PlatformCapabilityItem(
    string Feature,
    PlatformCapabilityDisposition Disposition,
    string Reason);

/// <summary>
/// RDP 부가 기능(드라이브/클립보드/프린터/서버측 종료·관리자 세션 등) 지원 여부.
/// 새 기능은 엔진 구조체/시그니처를 확장하는 대신 Items의 Feature 키로 표현한다.
/// </summary>
public sealed record PlatformCapabilityReport(
    string Platform,
    string OsVersion,
    string Engine,
    IReadOnlyList<PlatformCapabilityItem> Items,
    bool Truncated = false)
{
    /// <summary>
    /// Reports a single item, the engine itself, as unsupported. OsVersion is still read from the
    /// running OS.
    /// </summary>
    public static PlatformCapabilityReport Unavailable(string reason) => new(
        Platform: "Unknown",
        OsVersion: Environment.OSVersion.VersionString,
        Engine: "Unavailable",
        Items:
        [
            new("RDP engine", PlatformCapabilityDisposition.Unsupported, reason),
        ],
        Truncated: false);
}

public sealed record PlatformSessionEvent(
    Guid SessionId,
    PlatformSessionEventKind Kind,
    string Message,
    FailureKind? Failure = null,
    string? ServerIdentity = null,
    string? PolicyReason = null,
    PlatformAppliedSettingsSnapshot? AppliedSettings = null,
    int? DiagnosticCode = null,
    int? DiagnosticDetail = null);

public interface IPlatformSessionSurface : IAsyncDisposable
{
    event EventHandler<PlatformSessionEvent>? SessionEvent;
    bool IsSupported { get; }
    string UnsupportedMessage { get; }
    nint CreateNativeControl(nint parentHandle);
    void DestroyNativeControl(nint controlHandle);
    void Resize(int pixelWidth, int pixelHeight);
    /// <summary>
    /// 네이티브 컨테이너 전체 경계를 음수 부모 좌표 포함해 재배치한다.
    /// 기본 구현은 기존 Resize 계약으로 위임한다.
    /// </summary>
    void ArrangeNativeControl(
        int pixelX,
        int pixelY,
        int pixelWidth,
        int pixelHeight)
    {
        // The position is dropped here, so an implementation that doesn't override this sees only
        // the size and loses negative parent offsets.
        Resize(pixelWidth, pixelHeight);
    }
    void Focus();
    ValueTask<PlatformSessionResult> ConnectAsync(
        ConnectionProfile profile,
        CancellationToken cancellationToken);
    ValueTask DisconnectAsync(CancellationToken cancellationToken);

    /// <summary>
    /// An implementation that doesn't override this reports "HWND" whatever its handle type.
    /// </summary>
    string NativeHandleDescriptor => "HWND";

    /// <summary>
    /// 활성 부모 창의 현재 프레임에 네이티브 표면을 다시 그린다.
    /// 내부 레이아웃 변경 등 복사된 프레임이 낡을 수 있는 시나리오에서 호출한다.
    /// </summary>
    void Repaint()
    {
    }

    /// <summary>전체 화면과 창 모드 전환. 지원하지 않는 엔진은 기본 구현을 사용한다.</summary>
    ValueTask<PlatformSessionResult> SetFullScreenAsync(
        bool enabled,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(PlatformSessionResult.Failure(
            "전체 화면 전환: 이 플랫폼 세션 엔진에서 지원하지 않습니다."));
    }

    /// <summary>
    /// 원격측 종료 등 서버 측 이벤트로 들어온 닫기를 활성 세션에 전달하는 비동기 닫기.
    /// 활성 세션이 없으면 true. 실패/타임아웃 시 false(로컬 강제 정리 권장).
    /// </summary>
    ValueTask<bool> RequestGracefulCloseAsync(CancellationToken cancellationToken)
    {
        // With no engine there is never an active session, so the default reports true.
        return ValueTask.FromResult(true);
    }

    /// <summary>RDP 부가 기능 지원 현황. 확인 불가 시 기본 구현은 모두 불가로 보고한다.</summary>
    PlatformCapabilityReport GetCapabilityReport()
    {
        return PlatformCapabilityReport.Unavailable(UnsupportedMessage);
    }
}

public sealed class UnsupportedPlatformSessionSurface : IPlatformSessionSurface
{
    public UnsupportedPlatformSessionSurface(string reason)
    {
        // A null, empty or whitespace reason falls back to the default text, so UnsupportedMessage
        // is never blank. The default capability report also uses it as its reason.
        UnsupportedMessage = string.IsNullOrWhiteSpace(reason)
            ? "이 플랫폼의 RDP 세션 표면은 아직 지원되지 않습니다."
            : reason;
    }

    /// <summary>
    /// Add and remove discard the handler, so subscribers are never kept and SessionEvent is never
    /// raised.
    /// </summary>
    public event EventHandler<PlatformSessionEvent>? SessionEvent
    {
        add { }
        remove { }
    }

    public bool IsSupported => false;
    public string UnsupportedMessage { get; }

    /// <summary>
    /// Zero means no native control was created.
    /// </summary>
    public nint CreateNativeControl(nint parentHandle) => 0;
    public void DestroyNativeControl(nint controlHandle)
    {
    }

    public void Resize(int pixelWidth, int pixelHeight)
    {
    }

    public void Focus()
    {
    }

    public ValueTask<PlatformSessionResult> ConnectAsync(
        ConnectionProfile profile,
        CancellationToken cancellationToken)
    {
        // Connecting fails with a result carrying this message instead of throwing.
        return ValueTask.FromResult(PlatformSessionResult.Failure(UnsupportedMessage));
    }

    public ValueTask DisconnectAsync(CancellationToken cancellationToken)
    {
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}

public sealed record RdpFileSelection(string DisplayName, string Content);

public sealed record LocalDriveDescriptor(string Root);
