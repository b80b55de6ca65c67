/*
 * What MediaPlayer draws on: it announces each opened video format and hands over each decoded
 * frame when the audio clock reaches it. It carries no UI types, so the player runs without a
 * window; the app's renderer turns the frames into a bitmap.
 */
using MpcNe.Playback.Decoding;

namespace MpcNe.Playback.Video;

public interface IVideoRenderer
{
    /// <summary>A new source opened: its video format, or null when it has no video.</summary>
    void Reset(VideoFormat? format);

    /// <summary>
    /// Shows one BGRA frame. Called on the player's video thread; the renderer copies what it
    /// keeps before returning, since the player disposes the frame afterwards.
    /// </summary>
    void Present(VideoFrame frame);
}
