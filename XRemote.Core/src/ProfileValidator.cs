/*
 * Checks a ConnectionProfile against range, format and consistency rules and returns a Result
 * holding the same profile when every check passes. The checks run in a fixed order, and the first
 * one that fails returns with a Korean message. A schema version mismatch reports
 * SchemaUnsupported, and every other failure reports InvalidInput. The profile endpoint and any
 * gateway endpoint are parsed again through RdpEndpointParser and must compare equal to the stored
 * value, so only canonical endpoints pass. Private helpers limit string lengths, reject control
 * characters and cap list sizes.
 */
using XRemote.Abstractions;
namespace XRemote.Core;
public static class ProfileValidator
{
    public static Result<ConnectionProfile> Validate(ConnectionProfile profile)
    {
        if (profile is null || profile.ProfileId == Guid.Empty)
            return Invalid("프로필 ID가 필요합니다.");
        if (string.IsNullOrWhiteSpace(profile.DisplayName) || profile.DisplayName.Length > 128 || HasControl(profile.DisplayName))
            return Invalid("표시 이름은 제어 문자 없이 1~128자여야 합니다.");
        if (profile.SchemaVersion != ConnectionProfile.CurrentSchemaVersion)
            return Result<ConnectionProfile>.Fail(FailureKind.SchemaUnsupported, "지원하지 않는 프로필 스키마입니다.");
        // Null sub-objects are rejected here so that later checks can read Endpoint, Display,
        // Redirection and Security. A default UpdatedAtUtc counts as missing.
        if (profile.Endpoint is null || profile.Options is null || profile.Options.Display is null || profile.Options.Redirection is null || profile.Options.Security is null || profile.UpdatedAtUtc == default)
            return Invalid("필수 프로필 설정이 없습니다.");
        // Parsing the stored canonical URI again and comparing the result with the stored endpoint
        // rejects any endpoint that differs from what the parser would produce for it.
        var endpoint = RdpEndpointParser.Parse(profile.Endpoint.CanonicalUri);
        if (!endpoint.IsSuccess || endpoint.Value != profile.Endpoint)
            return Invalid("연결 대상이 정규화되지 않았습니다.");
        if (!ValidHint(profile.UserNameHint) || !ValidReference(profile.CredentialReference))
            return Invalid("사용자 이름 힌트 또는 자격 증명 참조가 올바르지 않습니다.");
        // Width and height must each be between 200 and 16384, and colour depth must be 15, 16, 24
        // or 32 bits.
        if (profile.Options.Display.Width < 200 || profile.Options.Display.Width > 16384 || profile.Options.Display.Height < 200 || profile.Options.Display.Height > 16384 || profile.Options.Display.ColorDepth is not (15 or 16 or 24 or 32))
            return Invalid("화면 설정 범위가 올바르지 않습니다.");
        // UseAllMonitors and SpanMonitors cannot both be set. At most 16 distinct indices between
        // 0 and 1024 may be listed, and a non-empty list requires UseAllMonitors.
        if (!Enum.IsDefined(profile.Options.Display.KeyboardHook) || (profile.Options.Display.UseAllMonitors && profile.Options.Display.SpanMonitors) || profile.Options.Display.SelectedMonitors.Count > 16 || profile.Options.Display.SelectedMonitors.Any(monitor => monitor is < 0 or > 1024) || profile.Options.Display.SelectedMonitors.Distinct().Count() != profile.Options.Display.SelectedMonitors.Count || (profile.Options.Display.SelectedMonitors.Count > 0 && !profile.Options.Display.UseAllMonitors))
            return Invalid("다중 모니터 또는 키보드 전달 설정이 올바르지 않습니다.");
        if (profile.Options.Security.EnableRemoteCredentialGuard && profile.Options.Security.EnableRestrictedAdmin)
            return Invalid("Remote Credential Guard와 제한 관리 모드는 함께 사용할 수 없습니다.");
        if (!ValidText(profile.Options.Security.Domain, 256))
            return Invalid("로그온 도메인 설정이 올바르지 않습니다.");
        // A null or empty proxy passes. A non-empty one must have no surrounding whitespace, must
        // be a DNS name according to Uri.CheckHostName and must contain no colon, so
        // "kdc.example:443" and IP addresses fail.
        if (!ValidText(profile.Options.Security.KdcProxyName, 253) || (profile.Options.Security.KdcProxyName is { Length: > 0 } proxy && (proxy != proxy.Trim() || Uri.CheckHostName(proxy) != UriHostNameType.Dns || proxy.Contains(':'))))
            return Invalid("KDC Proxy는 포트 없는 올바른 DNS 이름이어야 합니다.");
        if (!Enum.IsDefined(profile.Options.Experience.ConnectionType))
            return Invalid("연결 품질 설정이 올바르지 않습니다.");
        if (!Enum.IsDefined(profile.Options.Redirection.AudioPlaybackMode) || !Enum.IsDefined(profile.Options.Redirection.AudioCaptureMode))
            return Invalid("오디오 리디렉션 모드가 올바르지 않습니다.");
        if (!Enum.IsDefined(profile.Options.Redirection.VideoCaptureEncodingQuality))
            return Invalid("영상 캡처 인코딩 품질이 올바르지 않습니다.");
        // Up to 64 device entries of at most 512 characters and up to 64 cameras of at most 256
        // characters are allowed. Selecting all plug-and-play devices excludes a specific device
        // list.
        if (!ValidList(profile.Options.Redirection.SelectedDevices, 64, 512) || !ValidList(profile.Options.Redirection.Cameras, 64, 256) || !UsbDeviceSelectionPolicy.IsValid(profile.Options.Redirection.UsbDevices) || (profile.Options.Redirection.SupportedPlugAndPlayDevices && profile.Options.Redirection.SelectedDevices.Count > 0))
            return Invalid("리디렉션 장치 설정이 허용 범위를 벗어났습니다.");
        // At most 26 roots shaped like C:\ are allowed, compared case-insensitively, so c:\ and
        // C:\ count as duplicates. The all-drives flag excludes an explicit list.
        if (profile.Options.Redirection.SelectedDrives.Count > 26 || profile.Options.Redirection.SelectedDrives.Any(drive => !IsDriveRoot(drive)) || profile.Options.Redirection.SelectedDrives.Distinct(StringComparer.OrdinalIgnoreCase).Count() != profile.Options.Redirection.SelectedDrives.Count || (profile.Options.Redirection.Drives && profile.Options.Redirection.SelectedDrives.Count > 0))
            return Invalid("드라이브 리디렉션은 전체 드라이브 또는 중복 없는 개별 드라이브 루트 중 하나여야 합니다.");
        if (!ValidVirtualChannels(profile.Options.Redirection.VirtualChannels))
            return Invalid("가상 채널 이름은 중복 없이 1~7자의 영문자여야 하며 전체 길이는 300자 이하여야 합니다.");
        if (!ValidText(profile.Options.Session.StartProgram, 2048) || !ValidText(profile.Options.Session.WorkingDirectory, 2048))
            return Invalid("시작 프로그램 또는 작업 디렉터리 설정이 올바르지 않습니다.");
        // Public mode forbids anything that persists: a stored host or gateway credential
        // reference, the persistent bitmap cache, or a recent-connection record.
        if (profile.Options.Session.PublicMode && (profile.CredentialReference is not null || profile.Options.Gateway?.CredentialReference is not null || profile.Options.Experience.PersistentBitmapCache || profile.RecentConnection is not null))
            return Invalid("공용 모드는 저장 자격 증명이나 영구 비트맵 캐시를 사용할 수 없습니다.");
        // A recent record needs a defined outcome and a non-default attempt time at most five
        // minutes after the current UTC time. Any last success must be no later than that attempt.
        if (profile.RecentConnection is { } recent && (!Enum.IsDefined(recent.Outcome) || recent.AttemptedAtUtc == default || recent.AttemptedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5) || (recent.LastSucceededAtUtc is { } success && success > recent.AttemptedAtUtc)))
            return Invalid("최근 연결 기록이 올바르지 않습니다.");
        // Remote Credential Guard and restricted admin each exclude a stored host credential
        // reference.
        if ((profile.Options.Security.EnableRemoteCredentialGuard || profile.Options.Security.EnableRestrictedAdmin) && profile.CredentialReference is not null)
            return Invalid("보호된 관리 모드는 저장 암호 참조와 함께 사용할 수 없습니다.");
        // Program is the only required RemoteApp field, and CommandLineSetting is accepted only
        // from 0 to 2.
        if (profile.Options.RemoteApplication is { } remote && (!ValidRequiredText(remote.Program, 2048) || !ValidText(remote.Name, 512) || !ValidText(remote.Icon, 2048) || !ValidText(remote.File, 2048) || !ValidText(remote.Guid, 128) || !ValidText(remote.CommandLine, 8192) || remote.CommandLineSetting is < 0 or > 2))
            return Invalid("RemoteApp 설정이 올바르지 않습니다.");
        if (profile.Options.Gateway is { } gateway)
        {
            var gatewayEndpoint = gateway.Endpoint is null ? null : RdpEndpointParser.Parse(gateway.Endpoint.CanonicalUri);
            // The check AutoDetect == (Endpoint is not null) fails when both or neither are set,
            // so a gateway needs exactly one of auto-detect or an explicit endpoint.
            if (gateway.AutoDetect == (gateway.Endpoint is not null) || (gatewayEndpoint is not null && (!gatewayEndpoint.IsSuccess || gatewayEndpoint.Value != gateway.Endpoint)) || !ValidHint(gateway.UserNameHint) || !ValidReference(gateway.CredentialReference) || !Enum.IsDefined(gateway.AuthenticationMethod) || !Enum.IsDefined(gateway.CredentialSource))
                return Invalid("게이트웨이 설정이 올바르지 않습니다.");
            // Stored gateway credentials need a fixed host, so auto-detect forbids them, and the
            // Stored source requires its own reference.
            if (gateway.AutoDetect && (gateway.CredentialReference is not null || gateway.CredentialSource == GatewayCredentialSource.Stored))
                return Invalid("Gateway 자동 감지는 호스트가 정해지지 않아 저장 자격 증명을 사용할 수 없습니다.");
            if (gateway.CredentialSource == GatewayCredentialSource.Stored && gateway.CredentialReference is null)
                return Invalid("저장된 Gateway 자격 증명 원본에는 별도 Gateway 자격 증명 참조가 필요합니다.");
        }
        return Result<ConnectionProfile>.Success(profile);
    }
    private static bool ValidHint(string? value) => value is null || (value.Length <= 256 && !HasControl(value));
    /// <summary>
    /// Unlike a hint, a reference that is present must be non-empty; both may be null.
    /// </summary>
    private static bool ValidReference(string? value) => value is null || (value.Length is > 0 and <= 512 && !HasControl(value));
    private static bool ValidText(string? value, int maximumLength) => value is null || (value.Length <= maximumLength && !HasControl(value));
    private static bool ValidRequiredText(string value, int maximumLength) => !string.IsNullOrWhiteSpace(value) && ValidText(value, maximumLength);
    private static bool ValidList(IEnumerable<string> values, int maximumCount, int maximumLength)
    {
        // Taking one item past the limit stops enumeration early but still detects overflow: with
        // a limit of 64, a 65th item makes the length check fail.
        var items = values.Take(maximumCount + 1).ToArray();
        return items.Length <= maximumCount && items.All(item => ValidRequiredText(item, maximumLength)) && items.Distinct(StringComparer.OrdinalIgnoreCase).Count() == items.Length;
    }
    private static bool HasControl(string value) => value.Any(char.IsControl);
    /// <summary>
    /// Requires exactly an ASCII letter, a colon and a backslash, such as D:\, so D: and D:/ fail.
    /// </summary>
    private static bool IsDriveRoot(string value) => value.Length == 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\';
    private static bool ValidVirtualChannels(IEnumerable<string> values)
    {
        var items = values.Take(33).ToArray();
        // Allows up to 32 case-insensitively distinct names of 1 to 7 ASCII letters, and caps the
        // comma-joined list at 300 characters.
        return items.Length <= 32 && items.Distinct(StringComparer.OrdinalIgnoreCase).Count() == items.Length && items.All(name => name.Length is >= 1 and <= 7 && name.All(ch => ch is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z'))) && string.Join(',', items).Length <= 300;
    }
    private static Result<ConnectionProfile> Invalid(string message) => Result<ConnectionProfile>.Fail(FailureKind.InvalidInput, message);
}
