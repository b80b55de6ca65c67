/*
 * Converts a float sample source to a chosen output sample rate through a libswresample context,
 * keeping the channel count and the float format. Read asks the source for as many input frames as
 * the rate ratio says it needs, converts them into a pending buffer, and hands pending frames to
 * the caller before pulling more. Converted frames that do not fit stay pending for the next Read.
 * When the source returns nothing, the resampler is flushed once, and fresh input after that
 * resets it first. Read, Reset and Dispose share one lock, and after Dispose, Read returns 0.
 */
using MpcNe.Playback.Decoding;
using NAudio.Wave;

namespace MpcNe.Playback.Output;

/// <summary>
/// Resampling <see cref="ISampleProvider"/> backed by libswresample.
/// </summary>
internal sealed class SwrResamplingSampleProvider : ISampleProvider, IDisposable
{
    /// <summary>
    /// Starting size, in frames, of both buffers. EnsureCapacity grows them when a call needs more.
    /// </summary>
    private const int InitialBufferFrames = 4096;

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _inputRate;

    private unsafe FFmpeg.AutoGen.SwrContext* _swr;
    private float[] _inputBuffer;
    /// <summary>
    /// Holds resampler output. _pendingOffset and _pendingFrames mark the frames in it that have
    /// not been read yet.
    /// </summary>
    private float[] _pendingBuffer;
    private int _pendingOffset;
    private int _pendingFrames;
    /// <summary>
    /// Set once the resampler has been drained with null input after the source ran dry.
    /// </summary>
    private bool _flushed;

    public WaveFormat WaveFormat { get; }

    public unsafe SwrResamplingSampleProvider(ISampleProvider source, int outputRate)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));

        _channels = source.WaveFormat.Channels;
        _inputRate = source.WaveFormat.SampleRate;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(outputRate, _channels);

        _inputBuffer = new float[InitialBufferFrames * _channels];
        _pendingBuffer = new float[InitialBufferFrames * _channels];

        // One default layout is built from the channel count and used for both sides, so only the
        // sample rate changes. The finally block releases it whether or not Create throws.
        FFmpeg.AutoGen.AVChannelLayout channelLayout = default;
        FFmpeg.AutoGen.ffmpeg.av_channel_layout_default(&channelLayout, _channels);
        try
        {
            _swr = SwrResampler.Create(
                &channelLayout, FFmpeg.AutoGen.AVSampleFormat.AV_SAMPLE_FMT_FLT, outputRate,
                &channelLayout, FFmpeg.AutoGen.AVSampleFormat.AV_SAMPLE_FMT_FLT, _inputRate);
        }
        finally
        {
            FFmpeg.AutoGen.ffmpeg.av_channel_layout_uninit(&channelLayout);
        }
    }

    public unsafe int Read(float[] buffer, int offset, int count)
    {
        // Converts the float count to whole frames and drops any partial frame. A count smaller
        // than the channel count returns 0.
        int maxOutFrames = count / _channels;
        if (maxOutFrames <= 0)
        {
            return 0;
        }

        lock (_lock)
        {
            if (_swr == null)
            {
                return 0;
            }

            int totalRead = TakePending(buffer, offset, maxOutFrames);

            while (totalRead < maxOutFrames)
            {
                int outNeeded = maxOutFrames - totalRead;
                // Ceiling of outNeeded times inputRate over outputRate, computed in long, with a
                // minimum of 1. For example, 480 frames at 44100 to 48000 gives (21168000 + 47999)
                // / 48000 = 441.
                int inNeeded = (int)Math.Max(
                    1,
                    ((long)outNeeded * _inputRate + WaveFormat.SampleRate - 1) / WaveFormat.SampleRate);

                EnsureCapacity(ref _inputBuffer, inNeeded);
                int inRead = _source.Read(_inputBuffer, 0, inNeeded * _channels) / _channels;

                if (inRead <= 0)
                {
                    // A second empty read after a flush, or a failed flush, ends the loop, so the
                    // result may be short or 0.
                    if (_flushed || !ConvertToPending(0)) break;
                    _flushed = true;
                }
                else
                {
                    if (_flushed)
                    {
                        // The source produced data again after a flush, so the context is reset
                        // before it takes new input.
                        if (!SwrResampler.Reset(_swr)) break;
                        _flushed = false;
                    }
                    if (!ConvertToPending(inRead)) break;
                }

                // Leftover output beyond what the caller asked for stays pending for the next
                // Read.
                totalRead += TakePending(buffer, offset + totalRead * _channels, maxOutFrames - totalRead);
            }

            return totalRead * _channels;
        }
    }

    private unsafe bool ConvertToPending(int inputFrames)
    {
        // Upper bound on output frames for this input plus what the resampler already holds. A
        // negative value is passed through as an error.
        int outCapacity = FFmpeg.AutoGen.ffmpeg.swr_get_out_samples(_swr, inputFrames);
        int converted = outCapacity;

        if (outCapacity >= 0)
        {
            EnsureCapacity(ref _pendingBuffer, outCapacity);
            // The format is packed float, so one plane pointer carries all channels interleaved.
            byte** outPlanes = stackalloc byte*[1];
            fixed (float* outPtr = _pendingBuffer)
            fixed (float* inPtr = _inputBuffer)
            {
                *outPlanes = (byte*)outPtr;
                if (inputFrames > 0)
                {
                    byte** inPlanes = stackalloc byte*[1];
                    *inPlanes = (byte*)inPtr;
                    converted = FFmpeg.AutoGen.ffmpeg.swr_convert(_swr, outPlanes, outCapacity, inPlanes, inputFrames);
                }
                else
                {
                    converted = FFmpeg.AutoGen.ffmpeg.swr_convert(_swr, outPlanes, outCapacity, null, 0);
                }
            }
        }

        if (converted < 0)
        {
            AsioDiagnosticLog.Line("[SwrResamplingSampleProvider] swr failed: " + FFmpegAudioDecoder.FormatError(converted));
            return false;
        }

        // Replaces the pending contents. Read only gets here after TakePending has emptied the
        // pending buffer.
        _pendingOffset = 0;
        _pendingFrames = converted;
        return true;
    }

    /// <summary>
    /// Copies up to maxFrames converted frames into buffer.
    /// </summary>
    private int TakePending(float[] buffer, int offset, int maxFrames)
    {
        int toCopy = Math.Min(_pendingFrames, maxFrames);
        if (toCopy <= 0)
        {
            return 0;
        }

        int floatCount = toCopy * _channels;
        int src = _pendingOffset * _channels;
        for (int i = 0; i < floatCount; i++)
        {
            buffer[offset + i] = _pendingBuffer[src + i];
        }

        _pendingOffset += toCopy;
        _pendingFrames -= toCopy;
        return toCopy;
    }

    private void EnsureCapacity(ref float[] array, int frames)
    {
        int needed = frames * _channels;
        if (array.Length < needed)
        {
            // The new array does not keep the old contents. This is fine because callers refill
            // the buffer right away.
            array = new float[Math.Max(needed, array.Length * 2)];
        }
    }

    private readonly object _lock = new();

    /// <summary>
    /// Drops what was converted and not yet read, and the resampler's own history, so the next
    /// read starts afresh on the source.
    /// </summary>
    public unsafe void Reset()
    {
        lock (_lock)
        {
            // _pendingOffset is left as is, because ConvertToPending sets it to 0 before pending
            // is used again.
            _pendingFrames = 0;
            _flushed = false;
            if (_swr != null)
            {
                SwrResampler.Reset(_swr);
            }
        }
    }

    public unsafe void Dispose()
    {
        lock (_lock)
        {
            // A second Dispose does nothing. swr_free gets a local copy of the pointer, and the
            // field is then set to null.
            if (_swr == null) return;
            FFmpeg.AutoGen.SwrContext* swr = _swr;
            FFmpeg.AutoGen.ffmpeg.swr_free(&swr);
            _swr = null;
        }
    }
}
