/*
 * Immutable record grouping two layout flags with two size values.
 */
namespace XRemote.App.Views;

/// <summary>
/// Instances with the same four values compare equal.
/// </summary>
public sealed record ShellLayoutMetrics(bool IsCompact, bool IsTouch, double ProfilePaneWidth, double EditorHeight);
