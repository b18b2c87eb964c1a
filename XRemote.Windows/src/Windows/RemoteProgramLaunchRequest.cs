namespace XRemote.Windows;

/// <summary>
/// A program to start in a connected RemoteApp session through ITSRemoteProgram.ServerStartProgram.
/// </summary>
/// <param name="ExecutablePath">Program path on the server; required.</param>
/// <param name="FilePath">File the program opens, or empty.</param>
/// <param name="WorkingDirectory">Working directory on the server, or empty.</param>
/// <param name="Arguments">Command-line arguments, or empty.</param>
public sealed record RemoteProgramLaunchRequest(
    string ExecutablePath,
    string FilePath = "",
    string WorkingDirectory = "",
    string Arguments = "")
{
    /// <summary>
    /// The same bounds the profile validator applies to RemoteApp settings: a program of at most
    /// 2048 characters, paths of at most 2048, arguments of at most 8192, and no control
    /// characters anywhere.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(ExecutablePath) && ExecutablePath.Length <= 2048 &&
        FilePath is { Length: <= 2048 } && WorkingDirectory is { Length: <= 2048 } &&
        Arguments is { Length: <= 8192 } &&
        !(ExecutablePath + FilePath + WorkingDirectory + Arguments).Any(char.IsControl);
}
