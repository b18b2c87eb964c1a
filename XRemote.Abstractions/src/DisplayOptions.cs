/*
 * Immutable record of session display settings, set only at initialization; unset properties fall
 * back to defaults such as a 1280x720, 32-bit window with the remote keyboard hook and dynamic
 * resolution on.
 */
namespace XRemote.Abstractions;

public sealed record DisplayOptions
{
    public int Width { get; init; } = 1280;

    public int Height { get; init; } = 720;

    public int ColorDepth { get; init; } = 32;

    public bool FullScreen { get; init; }

    public bool UseAllMonitors { get; init; }

    public bool SpanMonitors { get; init; }

    public SettingList<int> SelectedMonitors { get; init; } = new SettingList<int>();

    public bool SingleMonitorInWindowedMode { get; init; }

    public bool MaximizeToCurrentDisplays { get; init; }

    public KeyboardHookMode KeyboardHook { get; init; } = KeyboardHookMode.Remote;

    public bool DynamicResolution { get; init; } = true;
}
