/*
 * The audio output a MediaPlayer writes decoded PCM into. MediaPlayer opens it for each source,
 * feeds it from its decode worker, and reads its position as the playback clock. The implementations
 * are the WASAPI shared, WASAPI exclusive and ASIO sinks; one sink lives as long as its player.
 */
namespace MpcNe.Playback.Output;

public interface IAudioSink : IDisposable
{
    /// <summary>
    /// Opens (or reopens) the device for samples in <paramref name="format"/>. Throws when the
    /// device cannot be opened; the caller then falls back to another output.
    /// </summary>
    void Open(AudioFormat format);

    /// <summary>
    /// Queues interleaved PCM in the opened format. Blocks while the device's buffer is full and
    /// returns early, dropping the rest, once <paramref name="cancellationToken"/> is cancelled.
    /// </summary>
    void Write(ReadOnlySpan<byte> pcm, CancellationToken cancellationToken);

    void Play();

    void Pause();

    /// <summary>
    /// Drops everything queued (seek, stop) and starts a new <see cref="Generation"/>; the output
    /// position starts again at zero.
    /// </summary>
    void Flush();

    /// <summary>Linear gain, 0 to 1.</summary>
    float Volume { get; set; }

    /// <summary>Audio the device has played since the last Open or Flush.</summary>
    TimeSpan OutputPosition { get; }

    /// <summary>Audio written but not yet played.</summary>
    TimeSpan BufferedDuration { get; }

    /// <summary>Counts the Open and Flush calls, so a position can be told apart from an older one.</summary>
    int Generation { get; }

    /// <summary>The source format given to the last Open, or null before the first.</summary>
    AudioFormat? CurrentFormat { get; }

    /// <summary>What the device runs at, or null while closed.</summary>
    (int rate, int bits, bool isFloat)? DeviceFormat { get; }

    /// <summary>The rate the device outputs when it differs from <see cref="DeviceFormat"/> (resampling), else null.</summary>
    int? DeviceOutputSampleRate { get; }

    /// <summary>True when settings changed since Open and the device must be reopened to apply them.</summary>
    bool RequiresReinitForCurrentSettings { get; }
}
