/*
 * Declares the two profile platforms, Windows and Android.
 */
namespace XRemote.Core;

public enum ProfilePlatform
{
    Windows,
    Android
}
