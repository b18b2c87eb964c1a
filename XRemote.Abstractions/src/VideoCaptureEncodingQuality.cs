/*
 * Video encoding trade-off, ordered from most compression to best picture quality.
 */
namespace XRemote.Abstractions;

public enum VideoCaptureEncodingQuality
{
    HighCompression,
    MediumCompression,
    HighPictureQuality,
}
