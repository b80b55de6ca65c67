/*
 * Decodes the video stream of a file, a DVD title set (concat: URL) or an http(s) URL into BGRA
 * frames (libswscale) stamped with their time on the media clock.
 */
using System.Buffers;
using FFmpeg.AutoGen;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// Decodes one video stream into BGRA frames. It wraps an FFmpegStreamReader and keeps one reusable
/// AVFrame that each decoded picture passes through. A scaler context is created on the first
/// conversion and reused after that. TryReadFrame, Seek and Dispose all take _lock, because they
/// share the reader, the frame and the scaler.
/// </summary>
public sealed unsafe class FFmpegVideoDecoder : IDisposable
{
    /// <summary>
    /// BGRA packs each pixel into four bytes, so an output row is width * 4 bytes with no padding.
    /// </summary>
    private const int BytesPerPixel = 4;

    private readonly object _lock = new();
    private readonly FFmpegStreamReader _reader;
    private AVFrame* _frame;
    private SwsContext* _sws;
    /// <summary>
    /// The expected time of the next frame: the last frame's time plus its length. A frame that
    /// carries no timestamp takes this value.
    /// </summary>
    private TimeSpan _nextPts;
    /// <summary>
    /// Set by Seek and cleared by the first frame whose span reaches past the target. While it is
    /// set, earlier frames are decoded and thrown away.
    /// </summary>
    private TimeSpan? _seekTarget;
    private bool _disposed;

    private FFmpegVideoDecoder(string source, AVFormatContext* format, int streamIndex, AVCodec* decoder,
        VobNavigationTimeline? timeline, string label)
    {
        _reader = new FFmpegStreamReader(source, format, streamIndex, decoder, timeline, label, threaded: true);
        // If describing the format or allocating the frame throws, Dispose releases what was built
        // so far, including the reader, before the exception is rethrown.
        try
        {
            Format = DescribeFormat(format, _reader.Stream, _reader.Codec, _reader.ContainerName);
            _frame = ffmpeg.av_frame_alloc();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public VideoFormat Format { get; }

    /// <summary>Zero when unknown.</summary>
    public TimeSpan Duration => _reader.Duration;

    public bool CanSeek => _reader.CanSeek;

    public IReadOnlyList<VideoChapter> Chapters => _reader.Chapters;

    /// <summary>
    /// Opens the source's video stream. Null when it has no playable one: audio only, only a
    /// cover picture, or a codec this FFmpeg build cannot decode. Throws
    /// <see cref="MediaSourceOpenException"/> when the source cannot be opened.
    /// </summary>
    public static FFmpegVideoDecoder? TryOpen(string source, VobNavigationTimeline? timeline, string? decoderLabel)
    {
        AVFormatContext* format = FFmpegStreamReader.OpenInput(source);
        int index = FindVideoStream(format);
        // A null decoder covers two cases: there is no video stream (index -1), or FFmpeg has no
        // decoder for the stream's codec.
        AVCodec* decoder = index >= 0 ? ffmpeg.avcodec_find_decoder(format->streams[index]->codecpar->codec_id) : null;
        if (decoder == null)
        {
            if (index >= 0)
            {
                AsioDiagnosticLog.Line("[FFmpeg:video] no decoder for "
                    + ffmpeg.avcodec_get_name(format->streams[index]->codecpar->codec_id));
            }

            // No reader owns the format context on this path yet, so it is closed here.
            FFmpegStreamReader.CloseInput(format);
            return null;
        }

        var videoDecoder = new FFmpegVideoDecoder(source, format, index, decoder, timeline, decoderLabel ?? "video");
        AsioDiagnosticLog.Line($"[FFmpeg:video] opened {FFmpegInitializer.DescribeSourceLocation(source)} {videoDecoder.Format} "
            + $"duration={videoDecoder.Duration} seekable={videoDecoder.CanSeek}");
        return videoDecoder;
    }

    /// <summary>
    /// Decodes the next frame as BGRA; false at the end of the stream (or on a decoder failure,
    /// which is logged). The caller disposes each frame.
    /// </summary>
    public bool TryReadFrame(out VideoFrame? frame)
    {
        lock (_lock)
        {
            frame = null;
            if (_disposed)
            {
                return false;
            }

            while (true)
            {
                // A negative result ends the read. The loop only goes round again for frames
                // skipped after a seek.
                int ret = _reader.ReceiveFrame(_frame);
                if (ret < 0)
                {
                    if (ret != ffmpeg.AVERROR_EOF)
                    {
                        AsioDiagnosticLog.Line("[FFmpeg:video] decode failed: " + FFmpegAudioDecoder.FormatError(ret));
                    }

                    return false;
                }

                // For example, a frame at 1.000 s lasting 40 ms sets _nextPts to 1.040 s, and a
                // following frame without a timestamp is stamped 1.040 s.
                TimeSpan pts = _reader.FrameTime(_frame) ?? _nextPts;
                // The frame's own duration is in the stream's time base. When it is unset, the
                // nominal interval from the frame rate is used, which is zero if the rate is
                // unknown.
                TimeSpan length = _frame->duration > 0
                    ? FFmpegStreamReader.ToTimeSpan(_frame->duration, _reader.TimeBase)
                    : Format.FrameInterval;
                _nextPts = pts + length;

                // After a seek the decoder starts at the key frame before the target: skip up to
                // the frame shown at the target.
                if (_seekTarget is { } target)
                {
                    // For example, at 25 fps a seek to 10.000 s that lands on a key frame at 9.600
                    // s skips the frames up to 9.960 s, since that frame ends exactly at 10.000.
                    // The frame at 10.000 s ends at 10.040 s and is shown.
                    if (_nextPts <= target)
                    {
                        // The buffers are released before the same AVFrame receives the next
                        // picture.
                        ffmpeg.av_frame_unref(_frame);
                        continue;
                    }

                    _seekTarget = null;
                }

                frame = ConvertFrame(pts);
                ffmpeg.av_frame_unref(_frame);
                return true;
            }
        }
    }

    /// <summary>The next frame read is the one shown at the position.</summary>
    public void Seek(TimeSpan position)
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _reader.Seek(position);
            _seekTarget = position;
            // After a seek, frames without timestamps count from the target.
            _nextPts = position;
        }
    }

    public void Dispose()
    {
        // This is called before taking the lock, because a TryReadFrame in progress holds that
        // lock while it reads.
        _reader?.CancelPendingRead();
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_sws != null)
            {
                ffmpeg.sws_freeContext(_sws);
                _sws = null;
            }

            if (_frame != null)
            {
                // av_frame_free takes a pointer to the pointer, and a field cannot have its
                // address taken without pinning, so the pointer is copied into a local first.
                AVFrame* frame = _frame;
                ffmpeg.av_frame_free(&frame);
                _frame = null;
            }

            _reader?.Dispose();
        }
    }

    // The main video stream, never an attached picture (cover art); -1 when there is none.
    private static int FindVideoStream(AVFormatContext* format)
    {
        // If FFmpeg's preferred video stream is cover art, the loop below takes the first other
        // video stream in container order.
        int best = ffmpeg.av_find_best_stream(format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
        if (best >= 0 && (format->streams[best]->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0)
        {
            return best;
        }

        for (int i = 0; i < format->nb_streams; i++)
        {
            AVStream* stream = format->streams[i];
            if (stream->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO
                && (stream->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) == 0)
            {
                return i;
            }
        }

        return -1;
    }

    private static VideoFormat DescribeFormat(AVFormatContext* format, AVStream* stream, AVCodecContext* codec,
        string containerName)
    {
        // The average rate is preferred. The base rate r_frame_rate is used when the average is
        // unset or not positive.
        AVRational rate = stream->avg_frame_rate.num > 0 && stream->avg_frame_rate.den > 0
            ? stream->avg_frame_rate
            : stream->r_frame_rate;
        double fps = rate.num > 0 && rate.den > 0 ? ffmpeg.av_q2d(rate) : 0;

        int width = codec->width;
        int height = codec->height;
        // Only the width is scaled. For example, 720x480 with a sample aspect of 32/27 gives 720 *
        // 32 / 27 = 853.33, which rounds to a display width of 853.
        AVRational sampleAspect = ffmpeg.av_guess_sample_aspect_ratio(format, stream, null);
        int displayWidth = sampleAspect.num > 0 && sampleAspect.den > 0
            ? (int)Math.Round(width * (double)sampleAspect.num / sampleAspect.den)
            : width;

        return new VideoFormat(
            width,
            height,
            ffmpeg.av_get_pix_fmt_name(codec->pix_fmt) ?? "unknown",
            fps,
            fps > 0 ? TimeSpan.FromSeconds(1 / fps) : TimeSpan.Zero,
            displayWidth,
            height,
            containerName,
            FFmpegStreamReader.CodecDisplayName(stream->codecpar->codec_id),
            ReadRotation(stream->codecpar));
    }

    // The display matrix turns the picture counterclockwise by its angle; the renderer turns it
    // back clockwise, in steps of 90 degrees.
    private static int ReadRotation(AVCodecParameters* parameters)
    {
        AVPacketSideData* sideData = ffmpeg.av_packet_side_data_get(parameters->coded_side_data,
            parameters->nb_coded_side_data, AVPacketSideDataType.AV_PKT_DATA_DISPLAYMATRIX);
        // A display matrix is nine 32-bit integers. Side data shorter than that is treated as no
        // rotation.
        if (sideData == null || sideData->size < (ulong)(9 * sizeof(int)))
        {
            return 0;
        }

        double angle = ffmpeg.av_display_rotation_get(*(int_array9*)sideData->data);
        if (double.IsNaN(angle))
        {
            return 0;
        }

        // For example, an angle of 90 gives -1 quarter turn and ((-1 % 4) + 4) % 4 = 3, so 270
        // degrees clockwise. An angle of -90 gives 90, and 180 gives 180.
        int quarterTurns = (int)Math.Round(-angle / 90);
        return ((quarterTurns % 4) + 4) % 4 * 90;
    }

    private VideoFrame ConvertFrame(TimeSpan pts)
    {
        int width = _frame->width;
        int height = _frame->height;
        // The cached context is reused while the size and input format stay the same, and replaced
        // when they change. Only the pixel format is converted; the size is kept.
        _sws = ffmpeg.sws_getCachedContext(_sws, width, height, (AVPixelFormat)_frame->format,
            width, height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
        if (_sws == null)
        {
            throw new InvalidOperationException("sws_getCachedContext failed for "
                + ffmpeg.av_get_pix_fmt_name((AVPixelFormat)_frame->format));
        }

        int stride = width * BytesPerPixel;
        // The rented array may be longer than stride * height. Ownership passes to the VideoFrame,
        // which returns the array to the pool when it is disposed.
        byte[] bgra = ArrayPool<byte>.Shared.Rent(stride * height);
        fixed (byte* pixels = bgra)
        {
            // BGRA is a single packed plane, so only the first destination pointer and stride are
            // used.
            byte*[] destination = [pixels, null, null, null];
            int[] destinationStride = [stride, 0, 0, 0];
            // ToArray copies FFmpeg's fixed eight-entry plane pointer and line size arrays into
            // the managed arrays this overload takes.
            ffmpeg.sws_scale(_sws, _frame->data.ToArray(), _frame->linesize.ToArray(), 0, height,
                destination, destinationStride);
        }

        return new VideoFrame(pts, width, height, stride, bgra);
    }
}
