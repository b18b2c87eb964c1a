using XRemote.Abstractions;

namespace XRemote.Core;

/// <summary>Canonical URI used only as a hostile external request to activate an existing local profile.</summary>
public static class ProfileActivationUri
{
    public static Result<Guid> Parse(string? value)
    {
        // Length and control-character checks run before Uri.TryCreate. User info, an explicit
        // port, a query or a fragment each cause rejection.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 || value.Any(char.IsControl) || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || !string.Equals(uri.Scheme, "xremote", StringComparison.OrdinalIgnoreCase) || !string.Equals(uri.Host, "profile", StringComparison.OrdinalIgnoreCase) || !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return Invalid();
        string raw = uri.AbsolutePath;
        // The path must be a slash plus 36 characters in hyphenated D format, so braced forms,
        // unhyphenated forms and extra segments fail; Guid.Empty is also refused.
        if (raw.Length != 37 || raw[0] != '/' || !Guid.TryParseExact(raw[1..], "D", out Guid id) || id == Guid.Empty) return Invalid();
        return Result<Guid>.Success(id);
    }
    private static Result<Guid> Invalid() => Result<Guid>.Fail(FailureKind.InvalidInput, "프로필 URI는 xremote://profile/{guid} 형식의 기존 프로필 선택만 허용합니다.");
}
