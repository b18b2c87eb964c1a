namespace XRemote.Core;

/// <summary>Microsoft .rdp 속성 하나의 보존/강제/무시 결과.</summary>
public sealed record MicrosoftRdpProperty(string Key, char Type,
    RdpPropertyDisposition Disposition, string? Reason);
