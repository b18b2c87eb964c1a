/*
 * Records reporting, for a stage, each setting path's applied state with an optional reason.
 */
namespace XRemote.Windows;

public sealed record AppliedSettingObservation(
    string SettingPath,
    AppliedSettingState State,
    string? Reason = null);

public sealed record AppliedSettingsSnapshot(
    AppliedSettingsStage Stage,
    IReadOnlyList<AppliedSettingObservation> Settings);
