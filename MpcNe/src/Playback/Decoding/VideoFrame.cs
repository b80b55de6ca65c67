/*
 * One decoded video picture, converted to BGRA for the renderer. The pixels live in a pooled
 * buffer that goes back to the pool when the frame is disposed.
 */
using System.Buffers;

namespace MpcNe.Playback.Decoding;

public sealed class VideoFrame : IDisposable
{
    private byte[]? _bgra;

    internal VideoFrame(TimeSpan pts, int width, int height, int stride, byte[] bgra)
    {
        Pts = pts;
        Width = width;
        Height = height;
        Stride = stride;
        _bgra = bgra;
    }

    /// <summary>Presentation time on the media clock (the container start is time zero).</summary>
    public TimeSpan Pts { get; }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Bytes per row of <see cref="Bgra"/>.</summary>
    public int Stride { get; }

    /// <summary>Stride * Height bytes of BGRA pixels; the array may be longer. Empty once disposed.</summary>
    public byte[] Bgra => _bgra ?? [];

    public void Dispose()
    {
        var bgra = Interlocked.Exchange(ref _bgra, null);
        if (bgra is not null)
        {
            ArrayPool<byte>.Shared.Return(bgra);
        }
    }
}
