/*
 * The bounded queue between the player's decode worker and a sink's device: interleaved PCM in
 * the source format goes in through Write, which blocks while the queue is full, and the device
 * side reads it back, getting silence where nothing is queued. It counts what was written, what
 * the device took and the silence it was given since the last clear, for the sink's position.
 */
using System.Buffers;
using NAudio.Wave;

namespace MpcNe.Playback.Output;

internal sealed class PcmQueue : IWaveProvider
{
    private static readonly TimeSpan s_waitSlice = TimeSpan.FromMilliseconds(50);

    private readonly BufferedWaveProvider _buffer;
    private readonly AutoResetEvent _spaceFreed = new(false);
    private readonly object _lock = new();
    private long _writtenBytes;
    private long _consumedBytes;
    private long _trailingSilenceBytes;

    public PcmQueue(AudioFormat format, TimeSpan length)
    {
        WaveFormat = format.SampleType == SampleType.Float32
            ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
            : new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
        _buffer = new BufferedWaveProvider(WaveFormat)
        {
            ReadFully = false,
            BufferLength = WaveFormat.BlockAlign * Math.Max(1, (int)(format.SampleRate * length.TotalSeconds)),
        };
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// In seconds since the last clear: the source audio written, the source audio the device has
    /// taken, and the silence the device was given after the last real sample it took.
    /// </summary>
    public (double written, double consumed, double trailingSilence) Snapshot()
    {
        lock (_lock)
        {
            double bytesPerSecond = WaveFormat.AverageBytesPerSecond;
            return (_writtenBytes / bytesPerSecond, _consumedBytes / bytesPerSecond, _trailingSilenceBytes / bytesPerSecond);
        }
    }

    /// <summary>
    /// Queues <paramref name="pcm"/>, waiting for room while the queue is full. Returns early,
    /// dropping the rest, when the token is cancelled or <paramref name="isCurrent"/> turns false.
    /// </summary>
    public void Write(ReadOnlySpan<byte> pcm, CancellationToken cancellationToken, Func<bool> isCurrent)
    {
        int blockAlign = WaveFormat.BlockAlign;
        byte[] chunk = ArrayPool<byte>.Shared.Rent(Math.Min(pcm.Length, _buffer.BufferLength));
        try
        {
            while (!pcm.IsEmpty)
            {
                if (cancellationToken.IsCancellationRequested || !isCurrent())
                {
                    return;
                }

                int free = _buffer.BufferLength - _buffer.BufferedBytes;
                free -= free % blockAlign;
                if (free <= 0)
                {
                    WaitHandle.WaitAny([_spaceFreed, cancellationToken.WaitHandle], s_waitSlice);
                    continue;
                }

                int count = Math.Min(Math.Min(free, pcm.Length), chunk.Length);
                pcm[..count].CopyTo(chunk);
                lock (_lock)
                {
                    if (!isCurrent())
                    {
                        return;
                    }
                    _buffer.AddSamples(chunk, 0, count);
                    _writtenBytes += count;
                }
                pcm = pcm[count..];
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(chunk);
        }
    }

    /// <summary>Fills <paramref name="count"/> bytes: queued audio first, silence for the rest.</summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        lock (_lock)
        {
            int read = _buffer.Read(buffer, offset, count);
            if (read < count)
            {
                Array.Clear(buffer, offset + read, count - read);
            }
            _consumedBytes += read;
            _trailingSilenceBytes = read > 0 ? count - read : _trailingSilenceBytes + count;
        }
        _spaceFreed.Set();
        return count;
    }

    /// <summary>Drops everything queued and starts the counts again; wakes a blocked writer.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _buffer.ClearBuffer();
            _writtenBytes = 0;
            _consumedBytes = 0;
            _trailingSilenceBytes = 0;
        }
        _spaceFreed.Set();
    }
}
