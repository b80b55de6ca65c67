/*
 * What the video decoder tells the renderer and the status bar about an opened video stream.
 */
namespace MpcNe.Playback.Decoding;

/// <param name="PixelFormat">The decoder's native pixel format name (e.g. "yuv420p"); frames are BGRA.</param>
/// <param name="EffectiveDisplayWidth">Width corrected by the sample aspect ratio.</param>
/// <param name="EffectiveDisplayHeight">Height as displayed (the sample aspect ratio only widens or narrows).</param>
/// <param name="RotationDegrees">Clockwise rotation the display matrix asks for: 0, 90, 180 or 270.</param>
public sealed record VideoFormat(
    int Width,
    int Height,
    string PixelFormat,
    double AvgFrameRate,
    TimeSpan FrameInterval,
    int EffectiveDisplayWidth,
    int EffectiveDisplayHeight,
    string? SourceContainerName,
    string? CodecName,
    int RotationDegrees);
