/*
 * The actions a key binding or a global hotkey can run. The order is the order of the rows in the
 * key binding window.
 */
namespace MpcNe.Playback;

public enum PlaybackAction
{
    PlayPause,
    Stop,
    SeekBack10s,
    SeekForward10s,
    SeekBack1s,
    SeekForward1s,
    VolumeUp,
    VolumeDown,
    MuteToggle,
    FullScreenToggle,
    SeekToStart,
    NextTrack,
    PreviousTrack,
    ChapterNext,
    ChapterPrev,
    Close,
}
