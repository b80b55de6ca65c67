/*
 * Decodes the audio stream of a file, a DVD title set (concat: URL) or an http(s) URL into
 * interleaved little-endian PCM, block by block, and reads what the player shows about the
 * source: duration, tags, cover art and chapters.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

public sealed unsafe class FFmpegAudioDecoder : IDisposable
{
    private const string DecoderLabel = "audio";
    private const int DsdBaseRateHz = 44100;
    private const int DsdBitsPerByte = 8;

    private readonly object _lock = new();
    private readonly FFmpegStreamReader _reader;
    private readonly AVSampleFormat _outSampleFormat;
    private readonly int _outBytesPerFrame;
    private AVChannelLayout _outLayout;
    private AVChannelLayout _swrInLayout;
    private int _swrInRate;
    private int _swrInFormat = -1;
    private SwrContext* _swr;
    private AVFrame* _frame;
    private byte[] _convertBuffer = [];
    private byte[] _packedBuffer = [];
    private TimeSpan _nextPts;
    private TimeSpan? _seekTarget;
    private bool _disposed;

    /// <summary>
    /// Opens the source and its best audio stream. Throws <see cref="NoAudioStreamException"/>
    /// when there is none and <see cref="MediaSourceOpenException"/> when it cannot be opened
    /// or its audio cannot be decoded.
    /// </summary>
    public FFmpegAudioDecoder(string source, VobNavigationTimeline? timeline = null)
    {
        AVFormatContext* format = FFmpegStreamReader.OpenInput(source);
        AVCodec* decoder = null;
        int index = ffmpeg.av_find_best_stream(format, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &decoder, 0);
        if (index < 0 || decoder == null)
        {
            FFmpegStreamReader.CloseInput(format);
            if (index == ffmpeg.AVERROR_STREAM_NOT_FOUND)
            {
                throw new NoAudioStreamException("No audio stream in " + source);
            }

            throw new MediaSourceOpenException(source,
                new InvalidOperationException("no decoder for the audio stream: " + FormatError(index)));
        }

        _reader = new FFmpegStreamReader(source, format, index, decoder, timeline, DecoderLabel, threaded: false);
        try
        {
            AVCodecContext* codec = _reader.Codec;
            Format = DescribeFormat(codec, _reader.Stream->codecpar, _reader.ContainerName, out _outSampleFormat);
            _outBytesPerFrame = ffmpeg.av_get_bytes_per_sample(_outSampleFormat) * Format.Channels;
            fixed (AVChannelLayout* outLayout = &_outLayout)
            {
                NormalizeLayout(&codec->ch_layout, outLayout);
            }

            _frame = ffmpeg.av_frame_alloc();
            Title = _reader.Tag("title");
            Artist = _reader.Tag("artist") ?? _reader.Tag("album_artist");
            Album = _reader.Tag("album");
            CoverArtBytes = ReadCoverArt(format);
            AsioDiagnosticLog.Line($"[FFmpeg:audio] opened {FFmpegInitializer.DescribeSourceLocation(source)} {Format} "
                + $"duration={Duration} seekable={CanSeek} chapters={Chapters.Count} cover={(CoverArtBytes?.Length ?? 0)}B");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>The interleaved PCM that <see cref="TryReadBlock"/> returns.</summary>
    public AudioFormat Format { get; }

    /// <summary>Zero when unknown.</summary>
    public TimeSpan Duration => _reader.Duration;

    public bool CanSeek => _reader.CanSeek;

    public string? Title { get; }

    public string? Artist { get; }

    public string? Album { get; }

    /// <summary>The attached picture as stored (PNG/JPEG bytes), or null.</summary>
    public byte[]? CoverArtBytes { get; }

    public IReadOnlyList<VideoChapter> Chapters => _reader.Chapters;

    /// <summary>
    /// Decodes the next block. False at the end of the stream (or on a decoder failure, which is
    /// logged). <paramref name="pcm"/> stays valid until the next call; <paramref name="pts"/> is
    /// the time of its first sample.
    /// </summary>
    public bool TryReadBlock(out ReadOnlyMemory<byte> pcm, out TimeSpan pts)
    {
        lock (_lock)
        {
            pcm = ReadOnlyMemory<byte>.Empty;
            pts = TimeSpan.Zero;
            if (_disposed)
            {
                return false;
            }

            while (true)
            {
                int ret = _reader.ReceiveFrame(_frame);
                if (ret < 0)
                {
                    if (ret != ffmpeg.AVERROR_EOF)
                    {
                        AsioDiagnosticLog.Line("[FFmpeg:audio] decode failed: " + FormatError(ret));
                    }

                    return false;
                }

                bool produced = ConvertFrame(out pcm, out pts);
                ffmpeg.av_frame_unref(_frame);
                if (produced)
                {
                    return true;
                }
            }
        }
    }

    /// <summary>Following blocks start at the position (or at the stream's end when it lies beyond).</summary>
    public void Seek(TimeSpan position)
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _reader.Seek(position);
            if (_swr != null && !SwrResampler.Reset(_swr))
            {
                FreeSwr();
            }

            _seekTarget = position;
            _nextPts = position;
        }
    }

    /// <summary>FFmpeg's text for an error code, with the code.</summary>
    public static string FormatError(int error)
    {
        const int bufferSize = 1024;
        byte* buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(error, buffer, bufferSize);
        return $"{Marshal.PtrToStringUTF8((IntPtr)buffer)} ({error})";
    }

    public void Dispose()
    {
        _reader?.CancelPendingRead();
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            FreeSwr();
            if (_frame != null)
            {
                AVFrame* frame = _frame;
                ffmpeg.av_frame_free(&frame);
                _frame = null;
            }

            fixed (AVChannelLayout* outLayout = &_outLayout)
            {
                ffmpeg.av_channel_layout_uninit(outLayout);
            }

            _reader?.Dispose();
        }
    }

    // Output follows the source: 16-bit stays Int16, up to 24 bits Int24, wider integers Int32;
    // float sources, lossy codecs and DSD (turned into PCM by the decoder) give Float32.
    private static AudioFormat DescribeFormat(AVCodecContext* codec, AVCodecParameters* parameters,
        string containerName, out AVSampleFormat outSampleFormat)
    {
        AVCodecID id = parameters->codec_id;
        bool dsd = id is AVCodecID.AV_CODEC_ID_DSD_LSBF or AVCodecID.AV_CODEC_ID_DSD_MSBF
            or AVCodecID.AV_CODEC_ID_DSD_LSBF_PLANAR or AVCodecID.AV_CODEC_ID_DSD_MSBF_PLANAR;
        AVCodecDescriptor* descriptor = ffmpeg.avcodec_descriptor_get(id);
        // FFmpeg flags some codecs (WavPack) as both: one that can be lossless is not taken as lossy.
        bool lossy = !dsd && descriptor != null && (descriptor->props & ffmpeg.AV_CODEC_PROP_LOSSY) != 0
            && (descriptor->props & ffmpeg.AV_CODEC_PROP_LOSSLESS) == 0;
        AVSampleFormat decoded = ffmpeg.av_get_packed_sample_fmt(codec->sample_fmt);
        bool sourceIsFloat = !dsd && !lossy && decoded is AVSampleFormat.AV_SAMPLE_FMT_FLT or AVSampleFormat.AV_SAMPLE_FMT_DBL;
        int sourceBits = dsd || lossy ? 0
            : codec->bits_per_raw_sample > 0 ? codec->bits_per_raw_sample
            : parameters->bits_per_coded_sample > 0 ? parameters->bits_per_coded_sample
            : ffmpeg.av_get_bytes_per_sample(decoded) * 8;

        SampleType sampleType;
        if (dsd || lossy)
        {
            sampleType = SampleType.Float32;
        }
        else
        {
            sampleType = decoded switch
            {
                AVSampleFormat.AV_SAMPLE_FMT_U8 or AVSampleFormat.AV_SAMPLE_FMT_S16 => SampleType.Int16,
                AVSampleFormat.AV_SAMPLE_FMT_S32 => sourceBits is > 0 and <= 24 ? SampleType.Int24 : SampleType.Int32,
                AVSampleFormat.AV_SAMPLE_FMT_S64 => SampleType.Int32,
                _ => SampleType.Float32,
            };
        }

        outSampleFormat = sampleType switch
        {
            SampleType.Int16 => AVSampleFormat.AV_SAMPLE_FMT_S16,
            SampleType.Int24 or SampleType.Int32 => AVSampleFormat.AV_SAMPLE_FMT_S32,
            _ => AVSampleFormat.AV_SAMPLE_FMT_FLT,
        };

        // A DSD stream's codec rate counts bytes (8 one-bit samples); the decoder turns each into one PCM sample.
        int rawDsdRate = dsd ? parameters->sample_rate * DsdBitsPerByte : 0;
        return new AudioFormat(
            codec->sample_rate,
            codec->ch_layout.nb_channels,
            sampleType,
            SourceBitsPerSample: sourceBits,
            SourceIsFloat: sourceIsFloat,
            SourceSampleRate: dsd ? rawDsdRate : parameters->sample_rate,
            SourceCodecName: FFmpegStreamReader.CodecDisplayName(id),
            DsdMultiplier: dsd ? rawDsdRate / DsdBaseRateHz : 0,
            SourceContainerName: containerName,
            IsLossy: lossy);
    }

    private bool ConvertFrame(out ReadOnlyMemory<byte> pcm, out TimeSpan pts)
    {
        pcm = ReadOnlyMemory<byte>.Empty;
        pts = _reader.FrameTime(_frame) ?? _nextPts;
        int samples = _frame->nb_samples;
        if (samples <= 0)
        {
            return false;
        }

        EnsureResampler();
        int capacity = ffmpeg.swr_get_out_samples(_swr, samples);
        if (_convertBuffer.Length < capacity * _outBytesPerFrame)
        {
            _convertBuffer = new byte[capacity * _outBytesPerFrame];
        }

        int converted;
        fixed (byte* output = _convertBuffer)
        {
            byte* outputPlane = output;
            converted = ffmpeg.swr_convert(_swr, &outputPlane, capacity, _frame->extended_data, samples);
        }

        if (converted < 0)
        {
            AsioDiagnosticLog.Line("[FFmpeg:audio] swr_convert failed: " + FormatError(converted));
            return false;
        }

        int rate = Format.SampleRate;
        _nextPts = pts + TimeSpan.FromTicks(converted * TimeSpan.TicksPerSecond / rate);

        // After a seek the demuxer lands on or before the target: drop what precedes it.
        int skip = 0;
        if (_seekTarget is { } target)
        {
            if (_nextPts <= target)
            {
                return false;
            }

            if (pts < target)
            {
                skip = (int)Math.Min(converted, (target - pts).Ticks * rate / TimeSpan.TicksPerSecond);
                pts += TimeSpan.FromTicks(skip * TimeSpan.TicksPerSecond / rate);
            }

            _seekTarget = null;
        }

        int frames = converted - skip;
        if (frames <= 0)
        {
            return false;
        }

        if (Format.SampleType != SampleType.Int24)
        {
            pcm = _convertBuffer.AsMemory(skip * _outBytesPerFrame, frames * _outBytesPerFrame);
            return true;
        }

        // Int24 is packed: the top three bytes of each little-endian 32-bit sample.
        int count = frames * Format.Channels;
        if (_packedBuffer.Length < count * 3)
        {
            _packedBuffer = new byte[count * 3];
        }

        int source = skip * _outBytesPerFrame;
        for (int i = 0; i < count; i++, source += 4)
        {
            _packedBuffer[i * 3] = _convertBuffer[source + 1];
            _packedBuffer[i * 3 + 1] = _convertBuffer[source + 2];
            _packedBuffer[i * 3 + 2] = _convertBuffer[source + 3];
        }

        pcm = _packedBuffer.AsMemory(0, count * 3);
        return true;
    }

    // (Re)creates the converter when the decoded frames' layout, format or rate differ from the last.
    private void EnsureResampler()
    {
        AVChannelLayout inLayout;
        NormalizeLayout(&_frame->ch_layout, &inLayout);
        try
        {
            fixed (AVChannelLayout* current = &_swrInLayout)
            fixed (AVChannelLayout* outLayout = &_outLayout)
            {
                if (_swr != null && _frame->format == _swrInFormat && _frame->sample_rate == _swrInRate
                    && ffmpeg.av_channel_layout_compare(&inLayout, current) == 0)
                {
                    return;
                }

                FreeSwr();
                _swr = SwrResampler.Create(outLayout, _outSampleFormat, Format.SampleRate,
                    &inLayout, (AVSampleFormat)_frame->format, _frame->sample_rate);
                ffmpeg.av_channel_layout_copy(current, &inLayout);
                _swrInFormat = _frame->format;
                _swrInRate = _frame->sample_rate;
            }
        }
        finally
        {
            ffmpeg.av_channel_layout_uninit(&inLayout);
        }
    }

    private void FreeSwr()
    {
        if (_swr != null)
        {
            SwrContext* swr = _swr;
            ffmpeg.swr_free(&swr);
            _swr = null;
        }

        fixed (AVChannelLayout* current = &_swrInLayout)
        {
            ffmpeg.av_channel_layout_uninit(current);
        }

        _swrInFormat = -1;
    }

    // A layout with no channel order (e.g. WAV without a channel mask) becomes the default one for its count.
    private static void NormalizeLayout(AVChannelLayout* source, AVChannelLayout* destination)
    {
        *destination = default;
        if (source->order == AVChannelOrder.AV_CHANNEL_ORDER_UNSPEC)
        {
            ffmpeg.av_channel_layout_default(destination, source->nb_channels);
        }
        else
        {
            ffmpeg.av_channel_layout_copy(destination, source);
        }
    }

    private static byte[]? ReadCoverArt(AVFormatContext* format)
    {
        for (int i = 0; i < format->nb_streams; i++)
        {
            AVStream* stream = format->streams[i];
            if ((stream->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) != 0 && stream->attached_pic.size > 0)
            {
                return new ReadOnlySpan<byte>(stream->attached_pic.data, stream->attached_pic.size).ToArray();
            }
        }

        return null;
    }
}
