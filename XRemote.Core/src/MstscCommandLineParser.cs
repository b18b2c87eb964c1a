/*
 * Turns mstsc-style command-line arguments into an MstscCommand, or into an invalid-input failure
 * carrying a message. Parse walks the arguments once and rejects bad or secret-looking text,
 * duplicates and unknown switches. As it goes it records switch names in a set and collects values
 * into locals. Cross-switch rules are then checked, addresses are parsed last, and the record is
 * built from the set and locals. MstscCommandInventory is a separate descriptive table of the same
 * switches; Parse does not consult it.
 */
using System.Globalization;
using XRemote.Abstractions;

namespace XRemote.Core;

/// <summary>
/// One row of the inventory: the switch syntax, how it is handled, and a short note on where it
/// lands.
/// </summary>
public sealed record MstscCommandInventoryItem(
    string Syntax,
    MstscCommandDisposition Disposition,
    string Evidence);

public static class MstscCommandInventory
{
    public const string OfficialSource =
        "https://learn.microsoft.com/windows-server/administration/windows-commands/mstsc";

    /// <summary>
    /// Descriptive only; which switches are accepted is decided solely by the switch statement in
    /// Parse.
    /// </summary>
    public static IReadOnlyList<MstscCommandInventoryItem> Items { get; } =
    [
        new("<connectionfile>", MstscCommandDisposition.ImportEditor,
            "Desktop startup performs bounded async read after UI initialization."),
        new("/v", MstscCommandDisposition.ParserAndProfile, "RdpEndpoint"),
        new("/g", MstscCommandDisposition.ParserAndProfile, "GatewayOptions"),
        new("/admin", MstscCommandDisposition.ParserAndProfile, "Session.AdministrativeSession"),
        new("/f", MstscCommandDisposition.ParserAndProfile, "Display.FullScreen"),
        new("/w", MstscCommandDisposition.ParserAndProfile, "Display.Width"),
        new("/h", MstscCommandDisposition.ParserAndProfile, "Display.Height"),
        new("/public", MstscCommandDisposition.ParserAndProfile, "Session.PublicMode"),
        new("/multimon", MstscCommandDisposition.ParserAndProfile, "Display.UseAllMonitors"),
        new("/span", MstscCommandDisposition.ParserAndProfile,
            "Display.SpanMonitors; current Learn page documents span constraints in Remarks."),
        new("/l", MstscCommandDisposition.UiAction, "WindowsMonitorEnumerator"),
        new("/edit", MstscCommandDisposition.ImportEditor,
            "Desktop startup opens the bounded file in import/edit UI."),
        new("/restrictedAdmin", MstscCommandDisposition.ParserAndProfile,
            "Security.EnableRestrictedAdmin; /admin implied"),
        new("/remoteGuard", MstscCommandDisposition.ParserAndProfile,
            "Security.EnableRemoteCredentialGuard"),
        new("/prompt", MstscCommandDisposition.UiAction, "IPlatformCredentialPrompt"),
        new("/shadow", MstscCommandDisposition.NativeDelegation, "WindowsShadowLauncher"),
        new("/control", MstscCommandDisposition.NativeDelegation, "WindowsShadowLauncher"),
        new("/noConsentPrompt", MstscCommandDisposition.NativeDelegation, "WindowsShadowLauncher"),
        new("/?", MstscCommandDisposition.Help, "App startup displays bounded help without connecting.")
    ];
}

/// <summary>
/// Parse fills the fields beyond Kind only when the matching switch was given. Options defaults to
/// a new instance, so it is never null.
/// </summary>
public sealed record MstscCommand
{
    public MstscCommandKind Kind { get; init; }
    public RdpEndpoint? Endpoint { get; init; }
    public RdpEndpoint? GatewayEndpoint { get; init; }
    public string? ConnectionFile { get; init; }
    public ConnectionOptions Options { get; init; } = new();
    public bool PromptForCredentials { get; init; }
    public uint? ShadowSessionId { get; init; }
    public bool ControlShadowSession { get; init; }
    public bool NoConsentPrompt { get; init; }
}

public static class MstscCommandLineParser
{
    /// <summary>
    /// Bounds checked before any parsing: argument count first in Parse, then the length of each
    /// argument.
    /// </summary>
    public const int MaximumArgumentCount = 64;
    public const int MaximumArgumentLength = 4_096;

    /// <summary>
    /// Returns at the first failing check; nothing is partially applied, because the command is
    /// only built after every rule passes.
    /// </summary>
    public static Result<MstscCommand> Parse(IReadOnlyList<string?>? arguments)
    {
        if (arguments is null || arguments.Count > MaximumArgumentCount)
        {
            return Invalid("명령행이 없거나 인자 수 상한을 초과했습니다.");
        }

        string? address = null;
        string? gateway = null;
        string? file = null;
        int? width = null;
        int? height = null;
        uint? shadowSessionId = null;
        // Holds lowercased names, so "/v:a" and "-V:b" count as duplicates. After the loop it
        // doubles as the set of flags that were present.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var editRequested = false;
        for (var index = 0; index < arguments.Count; index++)
        {
            var raw = arguments[index];
            // Checked on the untrimmed text, so a whitespace-only argument fails here rather than
            // becoming empty after Trim. Embedded NUL, CR or LF characters also fail.
            if (string.IsNullOrWhiteSpace(raw)
                || raw.Length > MaximumArgumentLength
                || raw.Any(c => c is '\0' or '\n' or '\r'))
            {
                return Invalid("명령행 인자가 비어 있거나 허용 길이 또는 문자 범위를 벗어났습니다.");
            }

            var argument = raw.Trim();
            // Runs on every argument, positional or switch, before any further interpretation.
            if (LooksSecret(argument))
            {
                return Invalid("암호, 토큰 또는 사용자 정보는 명령행에서 허용되지 않습니다.");
            }

            // Anything not starting with '/' or '-' is a positional connection file. Only one is
            // allowed, and it must end in ".rdp".
            if (!argument.StartsWith('/') && !argument.StartsWith('-'))
            {
                if (file is not null)
                {
                    return Invalid("연결 파일은 하나만 지정할 수 있습니다.");
                }
                if (!argument.EndsWith(".rdp", StringComparison.OrdinalIgnoreCase))
                {
                    return Invalid("위치 인자는 .rdp 연결 파일이어야 합니다.");
                }
                file = argument;
                continue;
            }

            // The name is the text before the first colon and the value is everything after it.
            // For example, "/v:host:3389" gives name "v" and value "host:3389", "/W:1920" gives
            // "w" and "1920", and "/f" gives "f" with a null value.
            var body = argument[1..];
            var separator = body.IndexOf(':');
            var name = (separator < 0 ? body : body[..separator]).ToLowerInvariant();
            var value = separator < 0 ? null : body[(separator + 1)..];
            // The duplicate check happens before the name is validated, so a repeated unknown
            // switch is reported as a duplicate.
            if (!seen.Add(name))
            {
                return Invalid($"중복된 명령행 옵션입니다: /{name}");
            }

            switch (name)
            {
                case "v":
                    if (!Required(value, out address))
                    {
                        return Invalid("/v에는 서버 주소가 필요합니다.");
                    }
                    break;
                case "g":
                    if (!Required(value, out gateway))
                    {
                        return Invalid("/g에는 게이트웨이 주소가 필요합니다.");
                    }
                    break;
                case "w":
                    if (!TryDimension(value, out var parsedWidth))
                    {
                        return Invalid("/w 값은 200~16384여야 합니다.");
                    }
                    width = parsedWidth;
                    break;
                case "h":
                    if (!TryDimension(value, out var parsedHeight))
                    {
                        return Invalid("/h 값은 200~16384여야 합니다.");
                    }
                    height = parsedHeight;
                    break;
                case "shadow":
                    // NumberStyles.None rejects signs and whitespace, so "-1" and " 5" fail, and a
                    // missing value fails too.
                    if (!uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedShadow))
                    {
                        return Invalid("/shadow에는 유효한 세션 ID가 필요합니다.");
                    }
                    shadowSessionId = parsedShadow;
                    break;
                case "edit":
                    // /edit consumes the following argument as its file. It fails if a positional
                    // file came earlier or if /edit is the last argument.
                    if (value is not null || file is not null || index + 1 >= arguments.Count)
                    {
                        return Invalid("/edit에는 .rdp 연결 파일 하나가 필요합니다.");
                    }
                    var editFile = arguments[++index]!;
                    // The consumed argument skips the checks at the top of the loop, so they are
                    // repeated here; it is not trimmed.
                    if (string.IsNullOrWhiteSpace(editFile)
                        || editFile.Length > MaximumArgumentLength
                        || editFile.Any(c => c is '\0' or '\n' or '\r')
                        || !editFile.EndsWith(".rdp", StringComparison.OrdinalIgnoreCase)
                        || LooksSecret(editFile))
                    {
                        return Invalid("/edit에는 안전한 .rdp 연결 파일이 필요합니다.");
                    }
                    file = editFile;
                    editRequested = true;
                    break;
                // Pure flags: presence in seen is their only effect, and any ":value" is refused.
                case "public" or "prompt" or "span" or "admin" or "multimon"
                    or "restrictedadmin" or "noconsentprompt" or "remoteguard" or "control" or "?"
                    or "f" or "l":
                    if (value is not null)
                    {
                        return Invalid($"/{name} 옵션에는 값을 지정할 수 없습니다.");
                    }
                    break;
                default:
                    return Invalid($"지원하지 않는 mstsc 옵션입니다: /{name}");
            }
        }

        // Cross-switch rules run only after every argument has been read, so argument order does
        // not matter for them.
        if (seen.Contains("restrictedadmin") && seen.Contains("remoteguard"))
        {
            return Invalid("/restrictedAdmin과 /remoteGuard는 동시에 사용할 수 없습니다.");
        }
        if (seen.Contains("span") && seen.Contains("multimon"))
        {
            return Invalid("/span과 /multimon은 동시에 사용할 수 없습니다.");
        }
        if (seen.Contains("f") && (width is not null || height is not null))
        {
            return Invalid("/f와 /w 또는 /h는 동시에 사용할 수 없습니다.");
        }
        // This compares the raw argument count, so even a positional file alongside /l fails. /?
        // below works the same way.
        if (seen.Contains("l") && arguments.Count != 1)
        {
            return Invalid("/l은 다른 연결 옵션과 함께 사용할 수 없습니다.");
        }
        if (seen.Contains("?") && arguments.Count != 1)
        {
            return Invalid("/?는 다른 옵션과 함께 사용할 수 없습니다.");
        }
        // A file after /edit is already refused in the positional branch, so this catches any
        // other switch alongside /edit.
        if (editRequested && seen.Count != 1)
        {
            return Invalid("/edit는 다른 연결 옵션과 함께 사용할 수 없습니다.");
        }
        // /control and /noConsentPrompt are accepted only when a shadow session ID was parsed.
        if ((seen.Contains("control") || seen.Contains("noconsentprompt")) && shadowSessionId is null)
        {
            return Invalid("/control과 /noConsentPrompt에는 /shadow가 필요합니다.");
        }
        if (shadowSessionId is not null && address is null)
        {
            return Invalid("/shadow에는 /v 서버 주소가 필요합니다.");
        }
        if (gateway is not null && address is null)
        {
            return Invalid("/g에는 /v 서버 주소가 필요합니다.");
        }
        // A connection file, whether positional or from /edit, excludes /v; without /l or /? one
        // of the two must be present.
        if (file is not null && address is not null)
        {
            return Invalid("연결 파일과 /v는 동시에 사용할 수 없습니다.");
        }
        if (!seen.Contains("l") && !seen.Contains("?") && file is null && address is null)
        {
            return Invalid("/v 서버 주소 또는 .rdp 연결 파일이 필요합니다.");
        }

        // Addresses are parsed only after all structural checks pass, so a malformed address is
        // reported after any conflict error.
        Result<RdpEndpoint>? endpointResult = address is null ? null : ParseAddress(address);
        if (endpointResult is not null && !endpointResult.IsSuccess)
        {
            return Invalid("/v 서버 주소가 올바르지 않습니다.");
        }
        Result<RdpEndpoint>? gatewayResult = gateway is null ? null : ParseAddress(gateway);
        if (gatewayResult is not null && !gatewayResult.IsSuccess)
        {
            return Invalid("/g 게이트웨이 주소가 올바르지 않습니다.");
        }

        // The same /prompt flag is stored both here and on the command itself.
        var security = new SecurityOptions
        {
            EnableRestrictedAdmin = seen.Contains("restrictedadmin"),
            EnableRemoteCredentialGuard = seen.Contains("remoteguard"),
            PromptForCredentials = seen.Contains("prompt")
        };
        // The checks above make Kind unambiguous: /? and /l each require a lone argument, and
        // /edit requires /edit to be the only switch. Width and height default to 1280 and 720
        // when not given. /span also sets FullScreen, and /restrictedAdmin also sets
        // AdministrativeSession.
        var command = new MstscCommand
        {
            Kind = seen.Contains("?") ? MstscCommandKind.Help
                : seen.Contains("l") ? MstscCommandKind.ListMonitors
                : editRequested ? MstscCommandKind.Edit
                : shadowSessionId is null ? MstscCommandKind.Connect : MstscCommandKind.Shadow,
            Endpoint = endpointResult?.Value,
            GatewayEndpoint = gatewayResult?.Value,
            ConnectionFile = file,
            PromptForCredentials = seen.Contains("prompt"),
            ShadowSessionId = shadowSessionId,
            ControlShadowSession = seen.Contains("control"),
            NoConsentPrompt = seen.Contains("noconsentprompt"),
            Options = new ConnectionOptions
            {
                Display = new DisplayOptions
                {
                    Width = width ?? 1280,
                    Height = height ?? 720,
                    FullScreen = seen.Contains("f") || seen.Contains("span"),
                    UseAllMonitors = seen.Contains("multimon"),
                    SpanMonitors = seen.Contains("span")
                },
                Gateway = gatewayResult?.Value is null
                    ? null : new GatewayOptions { Endpoint = gatewayResult.Value },
                Security = security,
                Session = new SessionOptions
                {
                    AdministrativeSession = seen.Contains("admin") || seen.Contains("restrictedadmin"),
                    PublicMode = seen.Contains("public")
                }
            }
        };
        return Result<MstscCommand>.Success(command);
    }

    private static Result<RdpEndpoint> ParseAddress(string address) =>
        RdpEndpointParser.Parse(address.StartsWith("rdp://", StringComparison.OrdinalIgnoreCase)
            ? address : $"rdp://{address}");

    /// <summary>
    /// A null value yields an empty string with false; a whitespace-only value also returns false.
    /// </summary>
    private static bool Required(string? value, out string result)
    {
        result = value ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Requires plain digits with no sign or spaces, and a value from 200 to 16384 inclusive.
    /// "1920" passes, while "150", "+1920" and a null value all fail.
    /// </summary>
    private static bool TryDimension(string? value, out int result)
    {
        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result))
        {
            return result is >= 200 and <= 16_384;
        }
        return false;
    }

    /// <summary>
    /// These are plain substring tests over the whole argument. Any '@' fails, including
    /// "/v:user@host", and a file named "tokens.rdp" fails on "token". "/p:" and "-p:" are refused
    /// as switch prefixes.
    /// </summary>
    private static bool LooksSecret(string argument) =>
        argument.Contains('@')
        || argument.Contains("password", StringComparison.OrdinalIgnoreCase)
        || argument.Contains("passwd", StringComparison.OrdinalIgnoreCase)
        || argument.Contains("token", StringComparison.OrdinalIgnoreCase)
        || argument.StartsWith("/p:", StringComparison.OrdinalIgnoreCase)
        || argument.StartsWith("-p:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Every rejection from Parse is reported through this helper as invalid input.
    /// </summary>
    private static Result<MstscCommand> Invalid(string message) =>
        Result<MstscCommand>.Fail(FailureKind.InvalidInput, message);
}
