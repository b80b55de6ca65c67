using FFmpeg.AutoGen;
using MpcNe.Playback.Output;
using static FFmpeg.AutoGen.ffmpeg;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// sinc-resampler setup for SwrContext.
/// </summary>
/// <remarks>
/// Configures the swr_* options directly:
///   filter_size  = 256
///   filter_type  = SWR_FILTER_TYPE_KAISER  (Kaiser-windowed sinc, 2)
///   cutoff       = 0.97
///   kaiser_beta  = 14
/// </remarks>
internal static class SwrResampler
{
    private const int FilterSize = 256;
    private const double Cutoff = 0.97;
    /// <summary>Kaiser window β.</summary>
    private const double KaiserBeta = 14;

    /// <summary>
    /// Allocate and init a configured SwrContext. Throws InvalidOperationException on any
    /// failure (swr_alloc / swr_init / option set); on throw the context is freed so the
    /// caller can simply fall back to the stdlib path without managing handle state.
    /// </summary>
    public static unsafe SwrContext* Create(
        AVChannelLayout* outLayout, AVSampleFormat outFormat, int outRate,
        AVChannelLayout* inLayout, AVSampleFormat inFormat, int inRate)
    {
        SwrContext* s = null;
        int ret = swr_alloc_set_opts2(&s, outLayout, outFormat, outRate,
                                      inLayout, inFormat, inRate, 0, null);
        if (ret < 0 || s == null)
        {
            throw new InvalidOperationException("swr_alloc_set_opts2 failed: " + FFmpegAudioDecoder.FormatError(ret));
        }

        try
        {
            CheckOption(av_opt_set_int(s, "filter_size", FilterSize, 0), "filter_size");
            CheckOption(av_opt_set_double(s, "cutoff", Cutoff, 0), "cutoff");
            // Pin the Kaiser-windowed sinc kernel explicitly.
            CheckOption(av_opt_set_int(s, "filter_type", (long)SwrFilterType.SWR_FILTER_TYPE_KAISER, 0),
                        "filter_type");
            CheckOption(av_opt_set_double(s, "kaiser_beta", KaiserBeta, 0), "kaiser_beta");

            ret = swr_init(s);
            if (ret < 0)
            {
                throw new InvalidOperationException("swr_init failed: " + FFmpegAudioDecoder.FormatError(ret));
            }

            return s;
        }
        catch
        {
            // free then rethrow so the caller's try/catch triggers the stdlib
            // fallback path without leaking the half-initialised context.
            SwrContext* toFree = s;
            swr_free(&toFree);
            throw;
        }
    }

    /// <summary>
    /// Reset a context by closing and re-initialising it, which also clears its
    /// internal state. Returns false if re-initialisation fails.
    /// </summary>
    public static unsafe bool Reset(SwrContext* swr)
    {
        swr_close(swr);
        int ret = swr_init(swr);
        if (ret < 0)
        {
            // The context is now closed and uninitialised.
            AsioDiagnosticLog.Line("[SwrResampler] swr_init (reset) failed: " + FFmpegAudioDecoder.FormatError(ret));
            return false;
        }

        return true;
    }

    private static void CheckOption(int ret, string name)
    {
        if (ret < 0)
        {
            throw new InvalidOperationException("swr option '" + name + "' failed: " + FFmpegAudioDecoder.FormatError(ret));
        }
    }
}
