/*
 * Turns an rdp URI into an RdpEndpoint with a canonical form, or returns an InvalidInput failure.
 * Only a scheme, a host and an optional port may appear. An IP host keeps its parsed text form,
 * with IPv6 lowercased and later bracketed, while a name is mapped through IdnMapping to lowercase
 * ASCII. A missing port becomes 3389, and that default is left out of the canonical URI.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using XRemote.Abstractions;
namespace XRemote.Core;

public static class RdpEndpointParser
{
    public const int MaximumUriLength = 2048;
    public static Result<RdpEndpoint> Parse(string? input)
    {
        if (string.IsNullOrWhiteSpace(input) || input.Length > MaximumUriLength)
            return Invalid("RDP URI가 비어 있거나 허용 길이를 초과했습니다.");
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("rdp", StringComparison.OrdinalIgnoreCase))
            return Invalid("rdp 스킴의 절대 URI가 필요합니다.");
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return Invalid("사용자 정보, 쿼리 및 fragment는 RDP URI에서 허용되지 않습니다.");
        if (uri.AbsolutePath is not ("" or "/") || string.IsNullOrWhiteSpace(uri.Host))
            return Invalid("RDP URI에는 호스트만 허용됩니다.");
        if (uri.Port is not -1 && uri.Port is < 1 or > 65535)
            return Invalid("포트 범위가 올바르지 않습니다.");
        string normalizedHost;
        if (IPAddress.TryParse(uri.Host, out var address))
            normalizedHost = address.AddressFamily is AddressFamily.InterNetworkV6 ? address.ToString().ToLowerInvariant() : address.ToString();
        else
        {
            try
            {
                normalizedHost = new IdnMapping().GetAscii(uri.Host).ToLowerInvariant();
            }
            catch (ArgumentException) { return Invalid("호스트 이름이 올바르지 않습니다."); }
            // Splitting on dots enforces 1 to 63 characters per label, so a trailing dot as in
            // "host." leaves an empty label and fails.
            if (normalizedHost.Length > 253 || normalizedHost.Split('.').Any(label => label.Length is > 63 or 0))
                return Invalid("호스트 이름 길이가 올바르지 않습니다.");
        }
        var port = uri.Port is -1 ? 3389 : uri.Port;
        var displayHost = address?.AddressFamily is AddressFamily.InterNetworkV6 ? $"[{normalizedHost}]" : normalizedHost;
        var canonical = port == 3389 ? $"rdp://{displayHost}" : $"rdp://{displayHost}:{port}";
        return Result<RdpEndpoint>.Success(new RdpEndpoint { CanonicalUri = canonical, Host = normalizedHost, Port = port });
    }
    private static Result<RdpEndpoint> Invalid(string message) => Result<RdpEndpoint>.Fail(FailureKind.InvalidInput, message);
}
