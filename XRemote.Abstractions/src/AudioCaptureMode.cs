/*
 * Audio capture choice; RedirectToRemote is 0, so it is the enum's default value.
 */
namespace XRemote.Abstractions;

public enum AudioCaptureMode
{
    RedirectToRemote,
    Disabled,
}
