/*
 * Logs how the given path resolves, then opens a video decoder and reads every frame until the
 * decoder reports no more. Opening stops early, with a log line, if it throws or finds no video
 * stream. While reading, it tracks the first PTS, the count of backward PTS steps and the smallest
 * and largest forward gap between neighbouring frames. It ends by logging these figures, the
 * wall-clock decode speed and a one-line verdict.
 */
using System.Diagnostics;
using System.IO;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// Open → decode all frames → assert monotonic PTS.
///
/// Strictly diagnostic: results are written to <see cref="AsioDiagnosticLog"/>,
/// and failures to open the file are logged rather than thrown.
/// </summary>
public static class VideoProbe
{
    /// <summary>
    /// Opens, drains to natural EOF, and reports.
    /// </summary>
    public static void Run(string path)
    {
        AsioDiagnosticLog.Header("VideoProbe — " + Path.GetFileName(path));
        AsioDiagnosticLog.Line($"[VideoProbe] path raw=[{path}] len={path.Length} exists={File.Exists(path)}");
        // Extra: resolve what BCL actually sees.
        try
        {
            string resolved = Path.GetFullPath(path);
            FileInfo fi = new(resolved);
            AsioDiagnosticLog.Line($"[VideoProbe] path full=[{resolved}] fi.Exists={fi.Exists} size={(fi.Exists ? fi.Length : -1)}");
        }
        catch (Exception exPath)
        {
            AsioDiagnosticLog.Line($"[VideoProbe] path resolve threw: {exPath.GetType().Name}: {exPath.Message}");
        }

        FFmpegVideoDecoder? decoder;
        try
        {
            // A null return means the file opened but has no usable video stream; only a thrown
            // exception counts as an open failure.
            decoder = FFmpegVideoDecoder.TryOpen(path, null, null);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[VideoProbe] open failed: {ex.GetType().Name}: {ex.Message}");
            return;
        }

        if (decoder is null)
        {
            AsioDiagnosticLog.Line("[VideoProbe] no playable video stream (audio-only / cover-art) — nothing to probe");
            return;
        }

        // The using block disposes the decoder on every exit from this block, including an
        // exception thrown while reading frames.
        using (decoder)
        {
            VideoFormat format = decoder.Format;
            AsioDiagnosticLog.Line(
                $"[VideoProbe] format {format.Width}x{format.Height} pixfmt={format.PixelFormat} " +
                $"fps={format.AvgFrameRate:F3} " +
                $"frameInterval={format.FrameInterval.TotalMilliseconds:F2}ms " +
                $"duration={decoder.Duration.TotalSeconds:F2}s " +
                $"canSeek={decoder.CanSeek}");

            int frameCount = 0;
            int regressions = 0;
            TimeSpan firstPts = TimeSpan.Zero;
            // MinValue is a starting value only: the frameCount == 0 branch skips the gap maths,
            // so the first real gap always uses a real previous PTS.
            TimeSpan prevPts = TimeSpan.MinValue;
            double minGapMs = double.MaxValue;
            double maxGapMs = double.MinValue;

            Stopwatch wall = Stopwatch.StartNew();
            while (decoder.TryReadFrame(out VideoFrame? frame) && frame is not null)
            {
                using (frame)
                {
                    if (frameCount == 0)
                    {
                        firstPts = frame.Pts;
                        AsioDiagnosticLog.Line($"[VideoProbe] firstFrame pts={frame.Pts.TotalSeconds:F4}s — non-zero hints at unnormalised start_time (Blu-ray m2ts symptom)");
                    }
                    else
                    {
                        // The gap is worked out before the comparison so a regression log can show
                        // it; prev 1.000s and pts 0.960s give gap -40.00ms.
                        double gapMs = (frame.Pts - prevPts).TotalMilliseconds;
                        // Only a strictly smaller PTS counts as a regression; an equal PTS takes
                        // the else branch as a 0ms gap.
                        if (frame.Pts < prevPts)
                        {
                            regressions++;
                            // Every regression is counted, but only the first ten are logged,
                            // which keeps the log short on badly broken streams.
                            if (regressions <= 10)
                            {
                                AsioDiagnosticLog.Line(
                                    $"[VideoProbe] PTS REGRESSION #{regressions} at frame {frameCount}: " +
                                    $"pts={frame.Pts.TotalSeconds:F4}s < " +
                                    $"prev={prevPts.TotalSeconds:F4}s " +
                                    $"(gap={gapMs:F2}ms)");
                            }
                        }
                        else
                        {
                            // Backward steps are left out, so min and max describe only forward
                            // and equal steps.
                            if (gapMs < minGapMs) minGapMs = gapMs;
                            if (gapMs > maxGapMs) maxGapMs = gapMs;
                        }
                    }
                    prevPts = frame.Pts;
                    frameCount++;
                }
            }
            wall.Stop();

            // The check stops a division by zero; 2400 frames in 4.00s gives 600.0fps.
            double decodeRateFps = wall.Elapsed.TotalSeconds > 0
                ? frameCount / wall.Elapsed.TotalSeconds
                : 0;
            AsioDiagnosticLog.Line(
                $"[VideoProbe] DONE frames={frameCount} regressions={regressions} " +
                $"firstPts={firstPts.TotalSeconds:F3}s " +
                $"lastPts={prevPts.TotalSeconds:F3}s " +
                $"gapMs[min={(minGapMs == double.MaxValue ? 0 : minGapMs):F2} " +
                $"max={(maxGapMs == double.MinValue ? 0 : maxGapMs):F2}] " +
                $"decodeWall={wall.Elapsed.TotalSeconds:F2}s " +
                $"decodeRate={decodeRateFps:F1}fps");
            // Drain to natural EOF + report monotonic PTS.
            AsioDiagnosticLog.Line(
                regressions == 0
                    ? "[VideoProbe] RESULT: PTS strictly monotonic — decode pipeline OK"
                    : $"[VideoProbe] RESULT: {regressions} PTS regression(s) — investigate before building presenter");
        }
    }
}
