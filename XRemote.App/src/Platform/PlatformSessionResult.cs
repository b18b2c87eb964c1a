namespace XRemote.App.Platform;

/// <summary>A contained result; platform integration reports outcomes instead of throwing at its boundary.</summary>
public sealed record PlatformSessionResult(bool Succeeded, string Message)
{
    /// <summary>
    /// Without an argument, success carries the connection-request message.
    /// </summary>
    public static PlatformSessionResult Success(string message = "연결 요청을 보냈습니다") => new(true, message);
    public static PlatformSessionResult Failure(string message) => new(false, message);
}

/// <summary>
/// Reason is optional and stays null unless a cause is supplied.
/// </summary>
public sealed record PlatformAppliedSetting(string SettingPath, PlatformAppliedSettingState State, string? Reason = null);
