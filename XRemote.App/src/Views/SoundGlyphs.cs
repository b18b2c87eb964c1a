/*
 * Holds two vector path strings for the sound indicator, which share the same first figure, and
 * For picks one by muted state.
 */
namespace XRemote.App.Views;

internal static class SoundGlyphs
{
    public const string On =
        "M0.5,3.5 L3,3.5 L6,0.5 L6,9.5 L3,6.5 L0.5,6.5 Z M8,3 C9.3,4 9.3,6 8,7 M9.5,1.5 C11.8,3.5 11.8,6.5 9.5,8.5";

    public const string Muted =
        "M0.5,3.5 L3,3.5 L6,0.5 L6,9.5 L3,6.5 L0.5,6.5 Z M8,3 L11.5,7 M11.5,3 L8,7";

    public static string For(bool muted) => muted ? Muted : On;
}
