/*
 * Immutable record of device and resource redirection settings, set only at initialization. Audio
 * state is held only in the two mode enums, which are what JSON writes. The boolean AudioPlayback
 * and AudioCapture views are skipped by the serializer. The legacy audioPlayback and audioCapture
 * booleans are read but never written, and they map older boolean settings onto the modes.
 */
using System.Text.Json.Serialization;

namespace XRemote.Abstractions;

public sealed record RedirectionOptions
{
    public SettingList<string> VirtualChannels { get; init; } = new SettingList<string>();

    public bool Clipboard { get; init; } = true;

    public AudioPlaybackMode AudioPlaybackMode { get; init; } = AudioPlaybackMode.Disabled;

    public AudioCaptureMode AudioCaptureMode { get; init; } = AudioCaptureMode.Disabled;

    [JsonIgnore]
    public bool AudioPlayback
    {
        // Reads true only for LocalComputer; any other playback mode reads as false.
        get => AudioPlaybackMode == AudioPlaybackMode.LocalComputer;
        // True selects LocalComputer and false selects Disabled, replacing any mode set earlier in
        // the same initializer.
        init => AudioPlaybackMode = value ? AudioPlaybackMode.LocalComputer : AudioPlaybackMode.Disabled;
    }

    [JsonIgnore]
    public bool AudioCapture
    {
        get => AudioCaptureMode == AudioCaptureMode.RedirectToRemote;
        init => AudioCaptureMode = value ? AudioCaptureMode.RedirectToRemote : AudioCaptureMode.Disabled;
    }

    /// <summary>
    /// The getter always returns null, so WhenWritingNull keeps this name out of the output. On
    /// read, a present value goes through AudioPlayback, so true becomes LocalComputer. If the JSON
    /// also holds a mode, whichever the reader assigns last wins.
    /// </summary>
    [JsonPropertyName("audioPlayback")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LegacyAudioPlayback
    {
        get => null;
        init
        {
            if (value.HasValue)
            {
                AudioPlayback = value.Value;
            }
        }
    }

    /// <summary>
    /// Same pattern for capture: a legacy true read from JSON becomes RedirectToRemote, and nothing
    /// is ever written under this name.
    /// </summary>
    [JsonPropertyName("audioCapture")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? LegacyAudioCapture
    {
        get => null;
        init
        {
            if (value.HasValue)
            {
                AudioCapture = value.Value;
            }
        }
    }

    public bool Printers { get; init; }

    public bool SmartCards { get; init; }

    public bool Drives { get; init; }

    public bool RedirectDynamicDrives { get; init; }

    public SettingList<string> SelectedDrives { get; init; } = new SettingList<string>();

    public bool ComPorts { get; init; }

    public bool Location { get; init; }

    public bool SupportedPlugAndPlayDevices { get; init; }

    public bool RedirectDynamicDevices { get; init; }

    public SettingList<string> SelectedDevices { get; init; } = new SettingList<string>();

    public SettingList<string> Cameras { get; init; } = new SettingList<string>();

    public bool EncodeRedirectedVideo { get; init; } = true;

    public VideoCaptureEncodingQuality VideoCaptureEncodingQuality { get; init; }

    public SettingList<string> UsbDevices { get; init; } = new SettingList<string>();

    public bool WebAuthn { get; init; }
}
