/*
 * Where the keyboard hook applies: locally, remotely, or only in full screen.
 */
namespace XRemote.Abstractions;

public enum KeyboardHookMode
{
    Local,
    Remote,
    FullScreenOnly,
}
