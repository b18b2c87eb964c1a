using System.Globalization;
using Avalonia.Data.Converters;

namespace XRemote.App.Views;

/// <summary>
/// 목록에 표시되는 RDP 옵션 열거형 값을 한국어 표시 문자열로 바꾼다. 표에 없는 값은 이름 그대로, null은 "전체"로 표시한다.
/// </summary>
public sealed class RdpOptionDisplayConverter : IValueConverter
{
    /// <summary>
    /// Keys have the form "&lt;enum type name&gt;.&lt;member name&gt;" and match ordinally, so
    /// casing must match the enum exactly. Two enums with the same type name and member name would
    /// share one text.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal)
    {
        ["ProfileSortMode.Name"] = "이름순",
        ["ProfileSortMode.Recent"] = "최근 사용순",
        ["KeyboardHookMode.Local"] = "이 컴퓨터",
        ["KeyboardHookMode.Remote"] = "원격 컴퓨터",
        ["KeyboardHookMode.FullScreenOnly"] = "전체 화면을 사용할 때만",
        ["AudioPlaybackMode.LocalComputer"] = "이 컴퓨터에서 재생",
        ["AudioPlaybackMode.RemoteComputer"] = "원격 컴퓨터에서 재생",
        ["AudioPlaybackMode.Disabled"] = "재생 안 함",
        ["AudioCaptureMode.RedirectToRemote"] = "이 컴퓨터에서 녹음",
        ["AudioCaptureMode.Disabled"] = "녹음 안 함",
        ["VideoCaptureEncodingQuality.HighCompression"] = "높은 압축",
        ["VideoCaptureEncodingQuality.MediumCompression"] = "중간 압축",
        ["VideoCaptureEncodingQuality.HighPictureQuality"] = "높은 화질",
        ["ConnectionType.Modem"] = "모뎀(56Kbps)",
        ["ConnectionType.LowSpeedBroadband"] = "저속 광대역(256Kbps - 2Mbps)",
        ["ConnectionType.Satellite"] = "위성(2Mbps - 16Mbps, 높은 대기 시간)",
        ["ConnectionType.HighSpeedBroadband"] = "고속 광대역(2Mbps - 10Mbps)",
        ["ConnectionType.Wan"] = "WAN(10Mbps 이상, 높은 대기 시간)",
        ["ConnectionType.Lan"] = "LAN(10Mbps 이상)",
        ["ConnectionType.Automatic"] = "연결 품질 자동 검색",
        ["GatewayAuthenticationMethod.Password"] = "암호 요청(NTLM)",
        ["GatewayAuthenticationMethod.SmartCard"] = "스마트 카드",
        ["GatewayAuthenticationMethod.Prompt"] = "나중에 선택",
        ["GatewayCredentialSource.Ask"] = "연결할 때 묻기",
        ["GatewayCredentialSource.UseRemoteSession"] = "원격 컴퓨터 자격 증명 사용",
        ["GatewayCredentialSource.SmartCard"] = "스마트 카드",
        ["GatewayCredentialSource.Stored"] = "저장된 Gateway 자격 증명",
        ["ServerAuthenticationFailure.DoNotConnect"] = "연결 안 함",
        ["ServerAuthenticationFailure.Warn"] = "경고 표시",
        ["PlatformCapabilityDisposition.Supported"] = "지원",
        ["PlatformCapabilityDisposition.RequiresRuntimeProbe"] = "연결 후 확인",
        ["PlatformCapabilityDisposition.Unsupported"] = "지원 안 함",
    };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is null)
        {
            return "전체";
        }

        // Non-enum values and members missing from the table fall back to ToString. For example,
        // KeyboardHookMode.Remote builds the key "KeyboardHookMode.Remote" and shows "원격 컴퓨터".
        return value is Enum && Texts.TryGetValue($"{value.GetType().Name}.{value}", out var text)
            ? text
            : value.ToString();
    }

    /// <summary>
    /// The conversion is one-way; DoNothing leaves the bound source untouched.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Avalonia.Data.BindingOperations.DoNothing;
}
