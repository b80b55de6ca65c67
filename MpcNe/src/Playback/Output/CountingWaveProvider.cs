/*
 * Passes a sink's samples on to its device and counts the bytes the device has taken, so the sink
 * can tell how much the device holds that it has not played yet.
 */
using NAudio.Wave;

namespace MpcNe.Playback.Output;

internal sealed class CountingWaveProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    private long _bytesRead;

    public CountingWaveProvider(IWaveProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public double SecondsRead => Interlocked.Read(ref _bytesRead) / (double)WaveFormat.AverageBytesPerSecond;

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        Interlocked.Add(ref _bytesRead, read);
        return read;
    }

    public void Reset() => Interlocked.Exchange(ref _bytesRead, 0);
}
