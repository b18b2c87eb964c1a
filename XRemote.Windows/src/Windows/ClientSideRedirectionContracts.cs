using XRemote.Abstractions;

namespace XRemote.Windows;

/// <summary>Drive redirection settings.</summary>
/// <param name="AllCurrentDrives">Whether all current drives are requested.</param>
/// <param name="DynamicDrives">Whether dynamically attached drives are permitted.</param>
/// <param name="SelectedDrives">Drive letters selected individually when all current drives is not requested.</param>
public sealed record DriveRedirectionSelection(bool AllCurrentDrives, bool DynamicDrives, IReadOnlyList<string> SelectedDrives);

/// <summary>Device redirection settings.</summary>
/// <param name="AllCurrentDevices">Whether all currently attached devices are requested.</param>
/// <param name="DynamicDevices">Whether devices attached after connect can be redirected.</param>
/// <param name="SelectedDevices">Device identifiers selected individually when all current devices is not requested.</param>
public sealed record DeviceRedirectionSelection(bool AllCurrentDevices, bool DynamicDevices, IReadOnlyList<string> SelectedDevices);

/// <summary>Per-connection mapped-camera request.</summary>
/// <param name="SelectedCameras">Cameras selected at connect time.</param>
/// <param name="EncodeVideo">Whether video encoding is requested.</param>
/// <param name="EncodingQuality">Requested encoding quality.</param>
public sealed record CameraRedirectionRequest(
    IReadOnlyList<string> SelectedCameras,
    bool EncodeVideo,
    VideoCaptureEncodingQuality EncodingQuality);
