// Stand-in for the audio device on which the Windows RDP control plays the session's sound (winmm's
// volume for this process, XRemote.Windows.WindowsProcessAudio) where Windows is absent: it keeps
// the mute state it was given and reports each change, as there is no sound here to silence.
namespace XRemote.WindowsPlatform;

public sealed class AudioDevice
{
    public bool Muted { get; private set; }

    public void SetMuted(bool muted)
    {
        Muted = muted;
        Console.Error.WriteLine($"audio device stand-in: muted: {muted}");
    }
}
