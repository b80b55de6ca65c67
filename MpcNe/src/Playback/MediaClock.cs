/*
 * The presentation clock of a MediaPlayer: the media position where the sink's output started
 * (the last open or seek) plus what the sink has played since. Video frames are paced by it.
 */
using MpcNe.Playback.Output;

namespace MpcNe.Playback;

public sealed class MediaClock
{
    private readonly IAudioSink _sink;
    private readonly object _lock = new();
    private TimeSpan _start;
    private int _generation;

    public MediaClock(IAudioSink sink)
    {
        _sink = sink;
    }

    /// <summary>
    /// The presentation time. While the sink still reports an older generation (its Flush or
    /// Open not yet seen), the start position alone.
    /// </summary>
    public TimeSpan Now
    {
        get
        {
            lock (_lock)
            {
                return _sink.Generation == _generation ? _start + _sink.OutputPosition : _start;
            }
        }
    }

    /// <summary>Starts counting from <paramref name="start"/> at the sink's current generation.</summary>
    internal void Restart(TimeSpan start)
    {
        lock (_lock)
        {
            _start = start;
            _generation = _sink.Generation;
        }
    }
}
