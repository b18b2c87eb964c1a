/*
 * Turns numeric codes reported by the Windows RDP client into a FailureKind paired with a Korean
 * message for the user. Logon error codes, fatal-error HRESULTs and disconnect reason pairs each
 * have their own method. The only shared state is a read-only table of logon status codes that
 * FromLogonError consults. IsLogonNotification is a separate predicate that the other methods do
 * not call. No call order is needed.
 */
using XRemote.Abstractions;

namespace XRemote.Windows.Events;

public static class WindowsRdpFailureClassifier
{
    /// <summary>
    /// Keyed by uint so the status codes can be written in hex above 0x7FFFFFFF. The table is
    /// static and only read, so it is built once and shared by every call. Codes missing from it
    /// fall through to the generic messages in FromLogonError.
    /// </summary>
    private static readonly Dictionary<uint, (FailureKind Kind, string Message)> LogonStatuses = new()
    {
        [0xC0000064] = (FailureKind.AuthenticationFailed, "사용자 이름을 찾을 수 없습니다. 사용자 이름과 도메인을 확인하십시오."),
        [0xC000006A] = (FailureKind.AuthenticationFailed, "암호가 올바르지 않습니다. 사용자 이름과 암호를 다시 확인하십시오."),
        [0xC000006D] = (FailureKind.AuthenticationFailed, "사용자 이름 또는 암호가 올바르지 않습니다. 다시 시도하십시오."),
        [0xC000006E] = (FailureKind.PolicyDenied, "계정 제한 때문에 로그온할 수 없습니다. 로그온 시간, 워크스테이션 제한, 암호 정책을 시스템 관리자에게 확인하십시오."),
        [0xC000006F] = (FailureKind.PolicyDenied, "허용된 로그온 시간이 아니어서 로그온할 수 없습니다. 시스템 관리자에게 문의하십시오."),
        [0xC0000070] = (FailureKind.PolicyDenied, "이 컴퓨터에서는 해당 계정으로 로그온할 수 없습니다. 시스템 관리자에게 문의하십시오."),
        [0xC0000071] = (FailureKind.AuthenticationFailed, "암호가 만료되었습니다. 먼저 암호를 변경한 뒤 다시 연결하십시오."),
        [0xC0000072] = (FailureKind.PolicyDenied, "사용자 계정이 사용하지 않도록 설정되어 있습니다. 시스템 관리자에게 문의하십시오."),
        [0xC0000193] = (FailureKind.PolicyDenied, "사용자 계정이 만료되었습니다. 시스템 관리자에게 문의하십시오."),
        [0xC0000224] = (FailureKind.AuthenticationFailed, "다음 로그온 시 암호를 변경해야 합니다. 원격 컴퓨터에서 암호를 변경한 뒤 다시 연결하십시오."),
        [0xC0000234] = (FailureKind.PolicyDenied, "로그온 시도나 암호 변경 시도를 너무 많이 했기 때문에 보안을 위해 사용자 계정이 잠겼습니다. 잠시 기다렸다가 다시 시도하거나 시스템 관리자나 기술 지원 서비스에 문의하십시오."),
        [0xC000015B] = (FailureKind.PolicyDenied, "이 컴퓨터에 원격 데스크톱으로 로그온할 권한이 없습니다. 원격 데스크톱 사용자 그룹 구성원 자격을 시스템 관리자에게 확인하십시오."),
        [0xC0000388] = (FailureKind.PolicyDenied, "도메인 컨트롤러가 요청을 처리할 수 없습니다. 시스템 관리자에게 문의하십시오.")
    };

    /// <summary>
    /// Accepts the range -7 through -2 and the single value 3. So -1, 0, 1 and every other value
    /// return false.
    /// </summary>
    public static bool IsLogonNotification(int code)
    {
        return code is >= -7 and <= -2
            or 3;
    }

    public static (FailureKind Kind, string Message) FromLogonError(int code)
    {
        // Checked before the table lookup, so a code of 1 never reaches the dictionary or the
        // generic fallback.
        if (code == 1)
        {
            return (
                FailureKind.PolicyDenied,
                "원격 컴퓨터에서 암호를 변경해야 로그온할 수 있습니다. 원격 컴퓨터에서 암호를 변경한 뒤 다시 연결하십시오.");
        }

        // Reinterprets the int's bits as uint so negative status codes match the hex keys. For
        // example, -1073741718 becomes 0xC000006A. Without unchecked, a project built with
        // overflow checking would throw here for every negative code.
        unchecked
        {
            if (LogonStatuses.TryGetValue((uint)code, out var status))
            {
                return status;
            }
        }

        // Unlisted codes are AuthenticationFailed. Only the message differs between 0 and any other
        // value.
        return code == 0
            ? (FailureKind.AuthenticationFailed, "로그인을 완료하지 못했습니다. 자격 증명과 서버 인증 설정을 확인하세요.")
            : (FailureKind.AuthenticationFailed, "서버가 로그인을 거부했습니다. 계정, 자격 증명 및 로그인 정책을 확인하세요.");
    }

    /// <summary>
    /// Matching is on exact int values. For example, -2147024891 is the int form of 0x80070005 and
    /// selects the PolicyDenied arm, while 0 and any other unlisted value fall to the default.
    /// </summary>
    public static (FailureKind Kind, string Message) FromFatalError(int hresult)
    {
        // Unlisted HRESULTs become LocalApiFailure. The hex constants exceed int.MaxValue, so they
        // need unchecked to convert to int.
        return hresult switch
        {
            2 => (FailureKind.LocalApiFailure, "메모리가 부족해 원격 데스크톱 연결을 계속할 수 없습니다. 다른 프로그램을 닫은 뒤 다시 연결하세요."),
            3 => (FailureKind.LocalApiFailure, "원격 화면 창을 만들지 못했습니다. xRemote를 다시 시작한 뒤 연결하세요."),
            7 => (FailureKind.LocalApiFailure, "연결하는 동안 Windows RDP 구성 요소에서 복구할 수 없는 오류가 발생했습니다. 다시 연결하세요."),
            100 => (FailureKind.NetworkUnavailable, "Windows 네트워크 구성 요소(Winsock)를 초기화하지 못했습니다. 네트워크 상태를 확인하거나 PC를 다시 시작하세요."),
            unchecked((int)0x800705B4) => (FailureKind.TimedOut, "연결 작업의 응답 시간이 초과되었습니다. 네트워크와 서버 상태를 확인하세요."),
            unchecked((int)0x800706BA) => (FailureKind.NetworkUnavailable, "RDP 구성 요소 또는 네트워크에 연결할 수 없습니다."),
            unchecked((int)0x80070005) => (FailureKind.PolicyDenied, "로컬 또는 서버 정책이 연결 작업을 거부했습니다."),
            _ => (FailureKind.LocalApiFailure, "Windows RDP 구성 요소에서 복구할 수 없는 오류가 발생했습니다.")
        };
    }

    public static (FailureKind Kind, string Message) FromDisconnect(int reason, int extendedReason)
    {
        // Runs before every other check, so a reason or extendedReason of 1 or 2 gives
        // RemoteDisconnected even when the other value matches a case below.
        var remoteDisconnect = reason is 1 or 2
            || extendedReason is 1 or 2;
        if (remoteDisconnect)
        {
            return (FailureKind.RemoteDisconnected, "연결이 정상적으로 종료되었습니다.");
        }

        // Tested before the reason switch, so extendedReason 11 or 12 wins over every reason code.
        // For example, reason 2055 with extendedReason 11 gives RemoteDisconnected, not
        // AuthenticationFailed.
        if (extendedReason is 11 or 12)
        {
            return (FailureKind.RemoteDisconnected, "원격 세션에서 사용자가 연결을 끝냈습니다.");
        }

        // Arms are tried top to bottom. The exact reason codes come first, then the guarded
        // extendedReason arms, and only then the network reason codes. For example, reason 2055
        // with extendedReason 9 gives AuthenticationFailed. Reason 260 with extendedReason 3 gives
        // TimedOut, and reason 260 with extendedReason 0 gives NetworkUnavailable. Anything
        // unmatched ends as a generic RemoteDisconnected.
        return reason switch
        {
            2055 => (FailureKind.AuthenticationFailed, "사용자 이름 또는 암호가 올바르지 않습니다. 다시 시도하십시오."),
            2567 => (FailureKind.AuthenticationFailed, "사용자 이름을 찾을 수 없습니다. 사용자 이름과 도메인을 확인하십시오."),
            2823 => (FailureKind.PolicyDenied, "사용자 계정이 사용하지 않도록 설정되어 있습니다. 시스템 관리자에게 문의하십시오."),
            3079 => (FailureKind.PolicyDenied, "계정 제한 때문에 로그온할 수 없습니다. 시스템 관리자에게 문의하십시오."),
            3335 => (FailureKind.PolicyDenied, "로그온 시도를 너무 많이 해 보안을 위해 원격 컴퓨터의 계정이 잠겼습니다. 잠시 기다렸다가 다시 시도하거나 그 컴퓨터에서 잠금을 해제하십시오."),
            3591 => (FailureKind.PolicyDenied, "사용자 계정이 만료되었습니다. 시스템 관리자에게 문의하십시오."),
            3847 => (FailureKind.PolicyDenied, "암호가 만료되었습니다. 원격 컴퓨터에서 암호를 변경한 뒤 다시 연결하십시오."),
            4615 => (FailureKind.PolicyDenied, "다음 로그온 시 암호를 변경해야 합니다. 원격 컴퓨터에서 암호를 변경한 뒤 다시 연결하십시오."),
            _ when extendedReason == 5 => (FailureKind.RemoteDisconnected, "다른 연결이 같은 사용자로 이 원격 컴퓨터에 로그인해 이 연결이 끊어졌습니다. 다른 PC나 다른 탭에서 같은 컴퓨터에 연결 중인지 확인하십시오."),
            _ when extendedReason == 9 => (FailureKind.PolicyDenied, "이 사용자에게 원격 컴퓨터에 연결할 권한이 없습니다. 원격 데스크톱 사용자 그룹 구성원 자격을 확인하십시오."),
            _ when extendedReason is 3 or 4 => (FailureKind.TimedOut, "서버 제한 시간 때문에 연결이 종료되었습니다."),
            _ when extendedReason is 7 or 8 => (FailureKind.PolicyDenied, "서버 정책 또는 라이선스 정책 때문에 연결이 종료되었습니다."),
            _ when extendedReason is >= 256 and <= 275 => (FailureKind.PolicyDenied, "서버 정책 또는 라이선스 정책 때문에 연결이 종료되었습니다."),
            260 or 516 or 772 or 1028 or 1284 or 1540 or 2308 => (FailureKind.NetworkUnavailable, "네트워크 연결이 끊어졌습니다. 네트워크 상태를 확인한 뒤 다시 연결하세요."),
            _ => (FailureKind.RemoteDisconnected, "원격 세션이 종료되었습니다.")
        };
    }
}
