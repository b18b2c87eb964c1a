/*
 * Outcome of comparing one setting, and whether it was checked before connect or after login.
 */
namespace XRemote.Windows;

public enum AppliedSettingState
{
    Match,
    Different,
    Unknown
}

public enum AppliedSettingsStage
{
    PreConnect,
    PostLogin
}
