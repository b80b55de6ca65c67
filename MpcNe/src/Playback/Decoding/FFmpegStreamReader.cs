/*
 * The demuxing half shared by the audio and the video decoder: opens a source with libavformat,
 * opens the decoder of one stream, feeds it that stream's packets (shifted onto the DVD timeline
 * when one is given), seeks, and reads the container's duration, chapters and names. Times are on
 * the media clock: the container's start time is zero.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

internal sealed unsafe class FFmpegStreamReader : IDisposable
{
    private static readonly AVRational s_tickTimeBase = new() { num = 1, den = (int)TimeSpan.TicksPerSecond };

    private readonly VobNavigationTimeline? _timeline;
    private readonly string _label;
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly TimeSpan _containerDuration;
    private readonly bool _seekableInput;
    private AVFormatContext* _format;
    private AVCodecContext* _codec;
    private AVPacket* _packet;
    private long _lastOffsetTicks;
    private bool _drained;

    /// <summary>Takes ownership of <paramref name="format"/>: on failure it is closed before the throw.</summary>
    public FFmpegStreamReader(string source, AVFormatContext* format, int streamIndex, AVCodec* decoder,
        VobNavigationTimeline? timeline, string label, bool threaded)
    {
        _format = format;
        _timeline = timeline;
        _label = label;
        StreamIndex = streamIndex;
        Stream = format->streams[streamIndex];
        TimeBase = Stream->time_base;
        try
        {
            StartTime = format->start_time != ffmpeg.AV_NOPTS_VALUE
                ? ToTimeSpan(format->start_time, new AVRational { num = 1, den = ffmpeg.AV_TIME_BASE })
                : TimeSpan.Zero;
            _containerDuration = format->duration > 0
                ? ToTimeSpan(format->duration, new AVRational { num = 1, den = ffmpeg.AV_TIME_BASE })
                : Stream->duration > 0 ? ToTimeSpan(Stream->duration, TimeBase) : TimeSpan.Zero;
            _seekableInput = format->pb == null || (format->pb->seekable & ffmpeg.AVIO_SEEKABLE_NORMAL) != 0;
            ContainerName = ContainerFormat.DisplayName(Marshal.PtrToStringUTF8((IntPtr)format->iformat->name) ?? string.Empty);
            Chapters = ReadChapters();

            _codec = ffmpeg.avcodec_alloc_context3(decoder);
            if (_codec == null)
            {
                throw new MediaSourceOpenException(source, new InvalidOperationException("avcodec_alloc_context3 failed"));
            }

            Check(source, ffmpeg.avcodec_parameters_to_context(_codec, Stream->codecpar), "avcodec_parameters_to_context");
            _codec->pkt_timebase = TimeBase;
            if (threaded)
            {
                _codec->thread_count = 0;
            }

            Check(source, ffmpeg.avcodec_open2(_codec, decoder, null), "avcodec_open2");
            _packet = ffmpeg.av_packet_alloc();

            // Only this stream's packets are wanted; the others are not even demuxed where the format allows.
            for (int i = 0; i < format->nb_streams; i++)
            {
                if (i != streamIndex)
                {
                    format->streams[i]->discard = AVDiscard.AVDISCARD_ALL;
                }
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public int StreamIndex { get; }

    public AVStream* Stream { get; }

    public AVCodecContext* Codec => _codec;

    public AVRational TimeBase { get; }

    /// <summary>The container's start time, which the media clock counts from.</summary>
    public TimeSpan StartTime { get; }

    /// <summary>Zero when unknown. A DVD title set takes its length from the walked VOBUs.</summary>
    public TimeSpan Duration =>
        _timeline?.DurationFrom(StartTime.TotalSeconds) ?? _containerDuration;

    /// <summary>A DVD title set, or a source of known length whose input can seek (not a live stream).</summary>
    public bool CanSeek => _timeline is not null || (_containerDuration > TimeSpan.Zero && _seekableInput);

    public string ContainerName { get; }

    public IReadOnlyList<VideoChapter> Chapters { get; }

    /// <summary>
    /// Opens a local path, a concat: URL or an http(s) URL and reads its stream information.
    /// Throws <see cref="MediaSourceOpenException"/> when libavformat cannot.
    /// </summary>
    public static AVFormatContext* OpenInput(string source)
    {
        FFmpegInitializer.EnsureInitialized();
        AVFormatContext* format = null;
        int ret = ffmpeg.avformat_open_input(&format, source, null, null);
        if (ret < 0)
        {
            throw new MediaSourceOpenException(source,
                new InvalidOperationException("avformat_open_input: " + FFmpegAudioDecoder.FormatError(ret)));
        }

        ret = ffmpeg.avformat_find_stream_info(format, null);
        if (ret < 0)
        {
            ffmpeg.avformat_close_input(&format);
            throw new MediaSourceOpenException(source,
                new InvalidOperationException("avformat_find_stream_info: " + FFmpegAudioDecoder.FormatError(ret)));
        }

        return format;
    }

    public static void CloseInput(AVFormatContext* format) => ffmpeg.avformat_close_input(&format);

    /// <summary>A metadata value of the container, or else of the stream; null when absent or blank.</summary>
    public string? Tag(string key)
    {
        string? value = ReadTag(_format->metadata, key) ?? ReadTag(Stream->metadata, key);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Next decoded frame of the stream into <paramref name="frame"/>: 0 on success,
    /// AVERROR_EOF at the end, another negative code on a decoder failure.
    /// </summary>
    public int ReceiveFrame(AVFrame* frame)
    {
        while (true)
        {
            int ret = ffmpeg.avcodec_receive_frame(_codec, frame);
            if (ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
            {
                return ret;
            }

            if (_drained)
            {
                return ffmpeg.AVERROR_EOF;
            }

            if (!ReadPacket())
            {
                // End of input: drain the frames the decoder still holds.
                ffmpeg.avcodec_send_packet(_codec, null);
                _drained = true;
                continue;
            }

            ret = ffmpeg.avcodec_send_packet(_codec, _packet);
            ffmpeg.av_packet_unref(_packet);
            if (ret < 0 && ret != ffmpeg.AVERROR(ffmpeg.EAGAIN))
            {
                // A damaged packet: skip it and go on with the next one.
                AsioDiagnosticLog.Line($"[FFmpeg:{_label}] packet rejected: {FFmpegAudioDecoder.FormatError(ret)}");
            }
        }
    }

    /// <summary>The frame's time on the media clock, or null when it carries no timestamp.</summary>
    public TimeSpan? FrameTime(AVFrame* frame)
    {
        long pts = frame->best_effort_timestamp;
        if (pts == ffmpeg.AV_NOPTS_VALUE)
        {
            pts = frame->pts;
        }

        return pts == ffmpeg.AV_NOPTS_VALUE ? null : ToTimeSpan(pts, TimeBase) - StartTime;
    }

    /// <summary>Seeks to the key frame at or before the position and flushes the decoder.</summary>
    public void Seek(TimeSpan position)
    {
        long target = ffmpeg.av_rescale_q((position + StartTime).Ticks, s_tickTimeBase, TimeBase);
        int ret = -1;
        if (_timeline is not null)
        {
            ret = _timeline.SeekToVobu(_format, target, TimeBase, ref _lastOffsetTicks, _label);
        }

        if (ret < 0)
        {
            ret = ffmpeg.av_seek_frame(_format, StreamIndex, target, ffmpeg.AVSEEK_FLAG_BACKWARD);
        }

        if (ret < 0)
        {
            AsioDiagnosticLog.Line($"[FFmpeg:{_label}] seek to {position} failed: {FFmpegAudioDecoder.FormatError(ret)}");
        }

        ffmpeg.avcodec_flush_buffers(_codec);
        _drained = false;
    }

    public static TimeSpan ToTimeSpan(long timestamp, AVRational timeBase) =>
        TimeSpan.FromTicks(ffmpeg.av_rescale_q(timestamp, timeBase, s_tickTimeBase));

    /// <summary>Short display name of a codec ("FLAC", "PCM", "H.264").</summary>
    public static string CodecDisplayName(AVCodecID id)
    {
        string name = ffmpeg.avcodec_get_name(id);
        if (name.StartsWith("pcm_", StringComparison.Ordinal))
        {
            return "PCM";
        }

        if (name.StartsWith("dsd_", StringComparison.Ordinal))
        {
            return "DSD";
        }

        return name switch
        {
            "vorbis" => "Vorbis",
            "opus" => "Opus",
            "ac3" => "AC-3",
            "eac3" => "E-AC-3",
            "wavpack" => "WavPack",
            "truehd" => "TrueHD",
            "h264" => "H.264",
            "hevc" => "HEVC",
            "mpeg1video" => "MPEG-1",
            "mpeg2video" => "MPEG-2",
            "mpeg4" => "MPEG-4",
            _ => name.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Frees a read blocked waiting for the DVD walk; called before taking the owner's lock to
    /// dispose, since that read holds the lock.
    /// </summary>
    public void CancelPendingRead() => _disposeCts.Cancel();

    public void Dispose()
    {
        _disposeCts.Cancel();
        if (_packet != null)
        {
            AVPacket* packet = _packet;
            ffmpeg.av_packet_free(&packet);
            _packet = null;
        }

        if (_codec != null)
        {
            AVCodecContext* codec = _codec;
            ffmpeg.avcodec_free_context(&codec);
            _codec = null;
        }

        if (_format != null)
        {
            CloseInput(_format);
            _format = null;
        }
    }

    private bool ReadPacket()
    {
        while (true)
        {
            int ret = ffmpeg.av_read_frame(_format, _packet);
            if (ret < 0)
            {
                if (ret != ffmpeg.AVERROR_EOF)
                {
                    AsioDiagnosticLog.Line($"[FFmpeg:{_label}] read ended: {FFmpegAudioDecoder.FormatError(ret)}");
                }

                return false;
            }

            if (_packet->stream_index != StreamIndex)
            {
                ffmpeg.av_packet_unref(_packet);
                continue;
            }

            if (_timeline is not null
                && !_timeline.ApplyOffset(_packet, TimeBase, ref _lastOffsetTicks, true, _label, _disposeCts.Token))
            {
                ffmpeg.av_packet_unref(_packet);
                return false;
            }

            return true;
        }
    }

    private IReadOnlyList<VideoChapter> ReadChapters()
    {
        var chapters = new List<VideoChapter>((int)_format->nb_chapters);
        for (int i = 0; i < _format->nb_chapters; i++)
        {
            AVChapter* chapter = _format->chapters[i];
            TimeSpan start = ToTimeSpan(chapter->start, chapter->time_base) - StartTime;
            string? title = ReadTag(chapter->metadata, "title");
            chapters.Add(new VideoChapter(start < TimeSpan.Zero ? TimeSpan.Zero : start,
                string.IsNullOrWhiteSpace(title) ? null : title));
        }

        chapters.Sort((a, b) => a.Start.CompareTo(b.Start));
        return chapters;
    }

    private static string? ReadTag(AVDictionary* metadata, string key)
    {
        AVDictionaryEntry* entry = ffmpeg.av_dict_get(metadata, key, null, 0);
        return entry == null ? null : Marshal.PtrToStringUTF8((IntPtr)entry->value);
    }

    private static void Check(string source, int ret, string call)
    {
        if (ret < 0)
        {
            throw new MediaSourceOpenException(source,
                new InvalidOperationException(call + ": " + FFmpegAudioDecoder.FormatError(ret)));
        }
    }
}
