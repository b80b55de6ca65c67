/*
 * The states a MediaPlayer moves through, reported by its StateChanged event.
 */
namespace MpcNe.Playback;

public enum PlaybackState
{
    Idle,
    Loading,
    Ready,
    Playing,
    Paused,
    Stopped,
    Ended,
    Error,
    Closed,
}
