using System.Globalization;
using XRemote.Abstractions;

namespace XRemote.Core;

/// <summary>
/// The .rdp file's own gatewayusagemethod values.
/// </summary>
public enum RdpGatewayUsageMethod
{
    /// <summary>
    /// These numbers are written directly as the gatewayusagemethod value, so they must not change.
    /// </summary>
    None = 0,
    Always = 1,
    Detect = 2,
}

/// <summary>
/// Reads and writes .rdp "key:type:value" files. Secrets and signatures are never kept or written,
/// and keys that no option holds are carried unchanged as unknown entries.
/// </summary>
public static class RdpFileCodec
{
    /// <summary>
    /// Matching is by substring, ignoring case, so a key such as "password 51" is also treated as
    /// sensitive.
    /// </summary>
    private static readonly string[] SensitiveParts = ["password", "pwd", "secret", "token"];

    /// <summary>
    /// This is shared with PortableProfileCodec so both paths drop the same keys.
    /// </summary>
    public static bool IsSensitivePropertyKey(string key) =>
        SensitiveParts.Any(part => key.Contains(part, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lines split on LF, with a trailing CR removed. Malformed, sensitive, unsupported and
    /// duplicate lines are skipped with a warning. Only a missing or invalid full address fails the
    /// whole parse.
    /// </summary>
    public static Result<RdpFileImport> Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return Result<RdpFileImport>.Fail(FailureKind.InvalidInput, "RDP 파일이 비어 있습니다.");
        var warnings = new List<string>();
        var entries = new List<RdpFileEntry>();
        var map = new Dictionary<string, RdpFileEntry>(StringComparer.OrdinalIgnoreCase);
        var lines = content.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            // A byte-order mark is removed from both ends of each line, not only from the first
            // line.
            var line = lines[index].TrimEnd('\r', '\0').Trim('\uFEFF');
            if (string.IsNullOrWhiteSpace(line)) continue;
            // The value may hold colons of its own, as in "full address:s:host:3390".
            var parts = line.Split(':', 3);
            if (parts.Length != 3 || parts[0].Trim().Length == 0 || parts[1].Trim() is not ("s" or "i" or "b"))
            {
                warnings.Add($"{index + 1}번째 줄의 형식이 올바르지 않아 건너뛰었습니다.");
                continue;
            }
            // The key and type are trimmed, but the value is kept exactly as written, including
            // spaces.
            var entry = new RdpFileEntry(parts[0].Trim(), parts[1].Trim()[0], parts[2]);
            // A sensitive key never enters map or entries, so it can be neither read as an option
            // nor carried as an unknown entry.
            if (IsSensitivePropertyKey(entry.Key)) warnings.Add($"민감한 설정 {entry.Key}은(는) 가져오지 않습니다.");
            else if (MicrosoftRdpPropertyInventory.TryGet(entry.Key, out var property) && property.Disposition == RdpPropertyDisposition.ExplicitUnsupported) warnings.Add($"{entry.Key}: {property.Reason}");
            else if (!map.TryAdd(entry.Key, entry)) warnings.Add($"중복된 설정 {entry.Key}은(는) 처음 값만 사용합니다.");
            else entries.Add(entry);
        }

        // Every key read through S is marked taken, even when its value is then rejected. Such a
        // key is dropped rather than carried as an unknown entry.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "signature", "signscope" };
        string? S(string key) { if (!map.TryGetValue(key, out var entry)) return null; taken.Add(key); return entry.Value; }
        // An empty value counts as absent.
        string? Text(string key) => S(key) is { Length: > 0 } value ? value : null;
        int? I(string key)
        {
            if (S(key) is not { } value) return null;
            // Only an optional sign is allowed. " 1", "1,000" and values that overflow int fail
            // and fall back with a warning.
            if (int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)) return number;
            warnings.Add($"{key} 값이 정수가 아니어서 기본값을 사용합니다.");
            return null;
        }
        // Any nonzero integer is true. A word such as "true" is not an integer, so it warns and
        // falls back.
        bool? B(string key) => I(key) is { } value ? value != 0 : null;
        T E<T>(string key, T fallback) where T : struct, Enum
        {
            if (I(key) is not { } value) return fallback;
            // An undefined number falls back with its own warning. A non-integer has already
            // warned in I.
            if (Enum.IsDefined(typeof(T), value)) return (T)Enum.ToObject(typeof(T), value);
            warnings.Add($"{key} 값 {value}은(는) 지원하지 않아 기본값을 사용합니다.");
            return fallback;
        }
        // Empty and blank segments are dropped and the rest trimmed: "C:\; ;D:\" gives "C:\" and
        // "D:\".
        string[] L(string key, char separator) => S(key)?.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];

        if (S("full address") is not { } address || Address(address) is not { } endpoint)
            return Result<RdpFileImport>.Fail(FailureKind.InvalidInput, "RDP 파일에 올바른 full address 설정이 없습니다.");
        // Level 2 is used when the key is absent or not an integer.
        var authenticationLevel = I("authentication level") ?? 2;
        var administrative = B("administrative session") ?? false;
        var gatewayUsage = E("gatewayusagemethod", RdpGatewayUsageMethod.None);
        RdpEndpoint? gatewayEndpoint = null;
        // With usage None, gatewayhostname is never read, so it stays an unknown entry and is
        // written back unchanged. An invalid host leaves gatewayEndpoint null, and with Always
        // that means no gateway at all.
        if (gatewayUsage != RdpGatewayUsageMethod.None && S("gatewayhostname") is { Length: > 0 } gatewayHost && (gatewayEndpoint = Address(gatewayHost)) is null) warnings.Add("gatewayhostname 값이 올바르지 않아 무시했습니다.");
        var drives = L("drivestoredirect", ';');
        var devices = L("devicestoredirect", ';');
        // Absent keys, and keys whose values were rejected, take their values from this default
        // instance.
        var defaults = new ConnectionOptions();
        var options = new ConnectionOptions
        {
            Display = new DisplayOptions
            {
                Width = I("desktopwidth") ?? defaults.Display.Width,
                Height = I("desktopheight") ?? defaults.Display.Height,
                // Screen mode 2 is full screen and 1 a window.
                FullScreen = I("screen mode id") is { } mode ? mode == 2 : defaults.Display.FullScreen,
                UseAllMonitors = B("use multimon") ?? defaults.Display.UseAllMonitors,
                SelectedMonitors = Ints(L("selectedmonitors", ','), warnings),
                SingleMonitorInWindowedMode = B("singlemoninwindowedmode") ?? defaults.Display.SingleMonitorInWindowedMode,
                MaximizeToCurrentDisplays = B("maximizetocurrentdisplays") ?? defaults.Display.MaximizeToCurrentDisplays,
                KeyboardHook = E("keyboardhook", defaults.Display.KeyboardHook),
                DynamicResolution = B("dynamic resolution") ?? defaults.Display.DynamicResolution,
            },
            Redirection = new RedirectionOptions
            {
                Clipboard = B("redirectclipboard") ?? defaults.Redirection.Clipboard,
                AudioPlaybackMode = E("audiomode", defaults.Redirection.AudioPlaybackMode),
                AudioCapture = B("audiocapturemode") ?? defaults.Redirection.AudioCapture,
                Printers = B("redirectprinters") ?? defaults.Redirection.Printers,
                SmartCards = B("redirectsmartcards") ?? defaults.Redirection.SmartCards,
                // "*" is every current drive, DynamicDrives the drives attached later, and the
                // rest are single drive roots such as C:\.
                Drives = drives.Contains("*"),
                RedirectDynamicDrives = drives.Contains("DynamicDrives", StringComparer.OrdinalIgnoreCase),
                SelectedDrives = [.. drives.Where(item => item != "*" && !item.Equals("DynamicDrives", StringComparison.OrdinalIgnoreCase))],
                ComPorts = B("redirectcomports") ?? defaults.Redirection.ComPorts,
                Location = B("redirectlocation") ?? defaults.Redirection.Location,
                SupportedPlugAndPlayDevices = devices.Contains("*"),
                RedirectDynamicDevices = devices.Contains("DynamicDevices", StringComparer.OrdinalIgnoreCase),
                SelectedDevices = [.. devices.Where(item => item != "*" && !item.Equals("DynamicDevices", StringComparison.OrdinalIgnoreCase))],
                Cameras = [.. L("camerastoredirect", ';')],
                EncodeRedirectedVideo = B("encode redirected video capture") ?? defaults.Redirection.EncodeRedirectedVideo,
                VideoCaptureEncodingQuality = E("redirected video capture encoding quality", defaults.Redirection.VideoCaptureEncodingQuality),
                UsbDevices = [.. L("usbdevicestoredirect", ';')],
                WebAuthn = B("redirectwebauthn") ?? defaults.Redirection.WebAuthn,
            },
            // Detect without a host is auto-detection; detect with a host bypasses the gateway
            // for local addresses, as the export writes it.
            Gateway = gatewayUsage == RdpGatewayUsageMethod.None || (gatewayUsage == RdpGatewayUsageMethod.Always && gatewayEndpoint is null) ? null : new GatewayOptions
            {
                Endpoint = gatewayEndpoint,
                AutoDetect = gatewayEndpoint is null,
                BypassForLocalAddresses = gatewayEndpoint is not null && gatewayUsage == RdpGatewayUsageMethod.Detect,
                PromptCredentialOnce = B("promptcredentialonce") ?? false,
            },
            Security = new SecurityOptions
            {
                Domain = S("domain") ?? defaults.Security.Domain,
                EnableRdsAadAuthentication = B("enablerdsaadauth") ?? defaults.Security.EnableRdsAadAuthentication,
                KdcProxyName = S("kdcproxyname") ?? defaults.Security.KdcProxyName,
                RequireNetworkLevelAuthentication = B("enablecredsspsupport") ?? defaults.Security.RequireNetworkLevelAuthentication,
                // Level 1 refuses the connection; every other level warns.
                ServerAuthenticationFailure = authenticationLevel == 1 ? ServerAuthenticationFailure.DoNotConnect : ServerAuthenticationFailure.Warn,
            },
            Experience = defaults.Experience with
            {
                DetectBandwidthAutomatically = B("bandwidthautodetect") ?? defaults.Experience.DetectBandwidthAutomatically,
                Compression = B("compression") ?? defaults.Experience.Compression,
                EfficientVideoPlayback = B("videoplaybackmode") ?? defaults.Experience.EfficientVideoPlayback,
            },
            Session = defaults.Session with
            {
                AdministrativeSession = administrative,
                DisableConnectionSharing = B("disableconnectionsharing") ?? defaults.Session.DisableConnectionSharing,
                AutoReconnect = B("autoreconnection enabled") ?? defaults.Session.AutoReconnect,
                StartProgram = Text("alternate shell"),
            },
            RemoteApplication = B("remoteapplicationmode") == true && Text("remoteapplicationprogram") is { } program ? new RemoteApplicationOptions
            {
                Program = program,
                Name = Text("remoteapplicationname"),
                CommandLine = Text("remoteapplicationcmdline"),
                File = Text("remoteapplicationfile"),
                Icon = Text("remoteapplicationicon"),
            } : null,
        };

        // A signature is reported as present, never as verified; one half alone is malformed.
        var signed = map.ContainsKey("signature");
        var scope = map.GetValueOrDefault("signscope")?.Value;
        var security = !signed && scope is null ? new RdpFileSecurityInfo() : new RdpFileSecurityInfo
        {
            SignatureState = signed && scope is not null ? RdpFileSignatureState.PresentUnverified : RdpFileSignatureState.Malformed,
            SignedSettingNames = scope?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [],
        };
        // entries already excludes sensitive, unsupported and duplicate lines. Removing the taken
        // keys leaves only keys that no option reads.
        return Result<RdpFileImport>.Success(new RdpFileImport
        {
            Endpoint = endpoint,
            UserNameHint = Text("username"),
            Options = options,
            AuthenticationLevel = authenticationLevel,
            AdministrativeSession = administrative,
            GatewayUsageMethod = gatewayUsage,
            UnknownEntries = entries.Where(entry => !taken.Contains(entry.Key)).ToArray(),
            Warnings = warnings,
            SecurityInfo = security,
        });
    }

    /// <summary>
    /// A fixed set of keys is always written, empty values included. Unknown entries follow. The
    /// call fails instead of writing a line that would not read back.
    /// </summary>
    public static Result<string> Write(RdpFileImport import)
    {
        ArgumentNullException.ThrowIfNull(import);
        var o = import.Options;
        var lines = new List<RdpFileEntry>
        {
            new("full address", 's', import.Endpoint.CanonicalUri["rdp://".Length..]),
            new("username", 's', import.UserNameHint ?? string.Empty),
            new("domain", 's', o.Security.Domain ?? string.Empty),
            new("authentication level", 'i', o.Security.ServerAuthenticationFailure == ServerAuthenticationFailure.DoNotConnect ? "1" : "2"),
            new("enablecredsspsupport", 'i', Flag(o.Security.RequireNetworkLevelAuthentication)),
            new("enablerdsaadauth", 'i', Flag(o.Security.EnableRdsAadAuthentication)),
            new("kdcproxyname", 's', o.Security.KdcProxyName ?? string.Empty),
            new("administrative session", 'i', Flag(import.AdministrativeSession)),
            new("disableconnectionsharing", 'i', Flag(o.Session.DisableConnectionSharing)),
            new("autoreconnection enabled", 'i', Flag(o.Session.AutoReconnect)),
            new("alternate shell", 's', o.Session.StartProgram ?? string.Empty),
            new("desktopwidth", 'i', Number(o.Display.Width)),
            new("desktopheight", 'i', Number(o.Display.Height)),
            new("screen mode id", 'i', o.Display.FullScreen ? "2" : "1"),
            new("use multimon", 'i', Flag(o.Display.UseAllMonitors)),
            new("selectedmonitors", 's', string.Join(',', o.Display.SelectedMonitors.Select(Number))),
            new("singlemoninwindowedmode", 'i', Flag(o.Display.SingleMonitorInWindowedMode)),
            new("maximizetocurrentdisplays", 'i', Flag(o.Display.MaximizeToCurrentDisplays)),
            new("keyboardhook", 'i', Number((int)o.Display.KeyboardHook)),
            new("dynamic resolution", 'i', Flag(o.Display.DynamicResolution)),
            new("redirectclipboard", 'i', Flag(o.Redirection.Clipboard)),
            new("audiomode", 'i', Number((int)o.Redirection.AudioPlaybackMode)),
            new("audiocapturemode", 'i', Flag(o.Redirection.AudioCapture)),
            new("redirectprinters", 'i', Flag(o.Redirection.Printers)),
            new("redirectsmartcards", 'i', Flag(o.Redirection.SmartCards)),
            new("drivestoredirect", 's', Join(o.Redirection.Drives, o.Redirection.RedirectDynamicDrives, "DynamicDrives", o.Redirection.SelectedDrives)),
            new("redirectcomports", 'i', Flag(o.Redirection.ComPorts)),
            new("redirectlocation", 'i', Flag(o.Redirection.Location)),
            new("devicestoredirect", 's', Join(o.Redirection.SupportedPlugAndPlayDevices, o.Redirection.RedirectDynamicDevices, "DynamicDevices", o.Redirection.SelectedDevices)),
            new("camerastoredirect", 's', string.Join(';', o.Redirection.Cameras)),
            new("encode redirected video capture", 'i', Flag(o.Redirection.EncodeRedirectedVideo)),
            new("redirected video capture encoding quality", 'i', Number((int)o.Redirection.VideoCaptureEncodingQuality)),
            new("usbdevicestoredirect", 's', string.Join(';', o.Redirection.UsbDevices)),
            new("redirectwebauthn", 'i', Flag(o.Redirection.WebAuthn)),
            new("bandwidthautodetect", 'i', Flag(o.Experience.DetectBandwidthAutomatically)),
            new("compression", 'i', Flag(o.Experience.Compression)),
            new("videoplaybackmode", 'i', Flag(o.Experience.EfficientVideoPlayback)),
            new("gatewayusagemethod", 'i', Number((int)import.GatewayUsageMethod)),
        };
        if (o.Gateway?.Endpoint is { } gateway) lines.Add(new("gatewayhostname", 's', gateway.CanonicalUri["rdp://".Length..]));
        if (o.Gateway is not null) lines.Add(new("promptcredentialonce", 'i', Flag(o.Gateway.PromptCredentialOnce)));
        // This is always written, as 0 when there is no RemoteApp.
        lines.Add(new("remoteapplicationmode", 'i', Flag(o.RemoteApplication is not null)));
        if (o.RemoteApplication is { } remote)
        {
            lines.Add(new("remoteapplicationprogram", 's', remote.Program));
            if (remote.Name is not null) lines.Add(new("remoteapplicationname", 's', remote.Name));
            if (remote.CommandLine is not null) lines.Add(new("remoteapplicationcmdline", 's', remote.CommandLine));
            if (remote.File is not null) lines.Add(new("remoteapplicationfile", 's', remote.File));
            if (remote.Icon is not null) lines.Add(new("remoteapplicationicon", 's', remote.Icon));
        }
        // Unknown entries never override a written option, and secrets and signatures are dropped.
        var written = new HashSet<string>(lines.Select(line => line.Key), StringComparer.OrdinalIgnoreCase) { "signature", "signscope" };
        // written.Add drops unknown keys that are already written, ignoring case. It also keeps
        // only the first of repeated unknown keys.
        lines.AddRange(import.UnknownEntries.Where(entry => written.Add(entry.Key) && !IsSensitivePropertyKey(entry.Key)));
        // A colon in a key would move the key/type/value split on reading. A CR, LF or NUL in a
        // value would break or cut the line.
        if (lines.Any(line => line.Key.Contains(':') || line.Type is not ('s' or 'i' or 'b') || line.Value.Any(character => character is '\0' or '\r' or '\n')))
            return Result<string>.Fail(FailureKind.InvalidInput, "RDP 파일에 쓸 수 없는 문자가 설정에 포함되어 있습니다.");
        // Every line ends with CRLF, including the last.
        return Result<string>.Success(string.Concat(lines.Select(line => $"{line.Key}:{line.Type}:{line.Value}\r\n")));
    }

    private static RdpEndpoint? Address(string value)
    {
        // The value is trimmed and given the rdp scheme, so "host:3390" parses. A value with a
        // path, user or query yields null.
        var parsed = RdpEndpointParser.Parse("rdp://" + value.Trim());
        return parsed.IsSuccess ? parsed.Value : null;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, so "-1" and "1a" are skipped with a warning. Range checks
    /// are left to ProfileValidator.
    /// </summary>
    private static SettingList<int> Ints(IEnumerable<string> values, List<string> warnings)
    {
        var list = new SettingList<int>();
        foreach (var value in values)
            if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) list.Add(id);
            else warnings.Add($"selectedmonitors의 모니터 ID {value}을(를) 무시했습니다.");
        return list;
    }

    /// <summary>
    /// For example, all and dynamic with "C:\" selected give "*;DynamicDrives;C:\". Nothing set
    /// gives "".
    /// </summary>
    private static string Join(bool all, bool dynamic, string dynamicName, IEnumerable<string> selected) =>
        string.Join(';', new[] { all ? "*" : null, dynamic ? dynamicName : null }.OfType<string>().Concat(selected));

    private static string Flag(bool value) => value ? "1" : "0";

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
