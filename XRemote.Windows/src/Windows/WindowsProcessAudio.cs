using XRemote.Diagnostics;

namespace XRemote.Windows;

/// <summary>
/// The remote audio mute on Windows. The RDP control plays the session's sound in this process, so
/// winmm's volume for the process (waveOutSetVolume without a device) silences it; unmuting gives
/// back the volume it had.
/// </summary>
public static class WindowsProcessAudio
{
    private static uint audible = uint.MaxValue;

    public static bool IsMuted => NativeMethods.WaveOutGetVolume(0, out var volume) == 0 && volume == 0;

    public static void SetMuted(bool muted)
    {
        if (muted && NativeMethods.WaveOutGetVolume(0, out var volume) == 0 && volume != 0) audible = volume;
        NativeMethods.WaveOutSetVolume(0, muted ? 0 : audible);
    }
}
