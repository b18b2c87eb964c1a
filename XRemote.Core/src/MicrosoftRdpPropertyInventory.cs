/*
 * Lists known .rdp file properties, each with a one-character type code and a disposition. An
 * entry is either mapped onto profiles and the .rdp codec, or explicitly unsupported with a reason
 * string. Two private factories build every entry, so all mapped entries share one fixed reason
 * and every unsupported entry carries its own. TryGet finds an entry by key without regard to
 * case.
 */
namespace XRemote.Core;

public static class MicrosoftRdpPropertyInventory
{
    public const string OfficialSource =
        "https://learn.microsoft.com/azure/virtual-desktop/rdp-properties";

    /// <summary>
    /// The type code follows the .rdp line prefix, 's' for string values and 'i' for integer
    /// values. Each key appears once here; if a key were repeated, TryGet would only ever return
    /// the first entry.
    /// </summary>
    public static IReadOnlyList<MicrosoftRdpProperty> Entries { get; } =
    [
        M("alternate shell", 's'), M("authentication level", 'i'), M("disableconnectionsharing", 'i'),
        M("domain", 's'), M("enablecredsspsupport", 'i'), M("enablerdsaadauth", 'i'),
        M("kdcproxyname", 's'), M("promptcredentialonce", 'i'), M("targetisaadjoined", 'i'),
        M("username", 's'),
        M("autoreconnection enabled", 'i'), M("bandwidthautodetect", 'i'), M("compression", 'i'),
        M("networkautodetect", 'i'), M("videoplaybackmode", 'i'), M("audiocapturemode", 'i'),
        M("audiomode", 'i'), M("camerastoredirect", 's'), M("devicestoredirect", 's'),
        M("drivestoredirect", 's'), M("encode redirected video capture", 'i'), M("keyboardhook", 'i'),
        M("redirectclipboard", 'i'), M("redirectcomports", 'i'),
        M("redirected video capture encoding quality", 'i'), M("redirectlocation", 'i'),
        M("redirectprinters", 'i'), M("redirectsmartcards", 'i'), M("redirectwebauthn", 'i'),
        U("smartrawprinters", 'i', "Windows App 전용 프린터 옵션의 ActiveX 계약이 없습니다."),
        M("usbdevicestoredirect", 's'),
        U("desktop size id", 'i', "프리셋 번호 대신 명시적 너비/높이를 저장합니다."),
        M("desktopheight", 'i'),
        U("desktopscalefactor", 'i', "Microsoft 문서에서 deprecated이며 명시적 크기를 사용합니다."),
        M("desktopwidth", 'i'), M("dynamic resolution", 'i'), M("maximizetocurrentdisplays", 'i'),
        M("screen mode id", 'i'), M("selectedmonitors", 's'), M("singlemoninwindowedmode", 'i'),
        M("smart sizing", 'i'), M("use multimon", 'i'),
        M("remoteapplicationcmdline", 's'),
        U("remoteapplicationexpandcmdline", 'i', "RemoteProgram2에 동일한 확장 정책 속성이 없습니다."),
        U("remoteapplicationexpandworkingdir", 'i', "RemoteProgram2에 동일한 확장 정책 속성이 없습니다."),
        M("remoteapplicationfile", 's'), M("remoteapplicationicon", 's'),
        U("gatewayprofileusagemethod", 'i',
            "xRemote는 Gateway 프로필 사용 방식을 항상 명시적 설정(1)으로 ActiveX에 적용하며 기본 프로필(0) 선택 계약이 없습니다."),
        U("gatewaybrokeringtype", 'i',
            "RD Gateway 브로커링 유형은 공개된 MsTscAx ActiveX setter가 없습니다.")
    ];

    /// <summary>
    /// Linear scan with an ordinal case-insensitive comparison, so "DesktopWidth" finds
    /// "desktopwidth". An unknown or null key leaves property null and returns false.
    /// </summary>
    public static bool TryGet(string key, out MicrosoftRdpProperty property)
    {
        property = Entries.FirstOrDefault(item =>
            string.Equals(item.Key, key, StringComparison.OrdinalIgnoreCase))!;
        return property is not null;
    }

    /// <summary>
    /// Mapped entries all share the same reason text.
    /// </summary>
    private static MicrosoftRdpProperty M(string key, char type)
        => new(key, type, RdpPropertyDisposition.Mapped, "프로필과 .rdp 코덱에 매핑됩니다.");

    /// <summary>
    /// Unsupported entries carry a caller-supplied reason explaining why the property is not
    /// applied.
    /// </summary>
    private static MicrosoftRdpProperty U(string key, char type, string reason)
        => new(key, type, RdpPropertyDisposition.ExplicitUnsupported, reason);
}
