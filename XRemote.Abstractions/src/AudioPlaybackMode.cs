/*
 * Where audio plays: local, remote, or nowhere; LocalComputer is the default.
 */
namespace XRemote.Abstractions;

public enum AudioPlaybackMode
{
    LocalComputer,
    RemoteComputer,
    Disabled,
}
