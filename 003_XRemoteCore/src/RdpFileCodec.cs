using XRemote.Abstractions;

namespace XRemote.Core;

// PLACEHOLDER: the Core helper replaces this file with the real codec.
public enum RdpGatewayUsageMethod
{
    None = 0,
    Always = 1,
    Detect = 2,
}

public static class RdpFileCodec
{
    public static Result<RdpFileImport> Parse(string content) => throw new NotImplementedException();
    public static Result<string> Write(RdpFileImport import) => throw new NotImplementedException();
    public static bool IsSensitivePropertyKey(string key) => throw new NotImplementedException();
}
