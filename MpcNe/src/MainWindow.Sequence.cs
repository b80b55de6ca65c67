/*
 * What the sequence test runner reads from the window. Every output switch replaces the window's
 * MediaPlayer, so the runner asks for the current one each time instead of keeping its own.
 */
using MpcNe.Playback;

namespace MpcNe;

public partial class MainWindow
{
    /// <summary>The player the window uses now.</summary>
    internal MediaPlayer CurrentPlayer => _player;
}
