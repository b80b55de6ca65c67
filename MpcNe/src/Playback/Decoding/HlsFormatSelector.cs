/*
 * Picks the streams to play from the "formats" array of the video-site tool's JSON. HLS formats
 * (protocol m3u8 / m3u8_native) come first because they open like a local playlist and carry
 * both video and audio on the video site; other formats are the fallback.
 */
using System.Text.Json;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// AudioUrl is null when VideoUrl is a muxed format (video and audio in one stream).
/// AvailableAtUnixSeconds is the later available_at of the chosen formats, or null when neither
/// has one.
/// </summary>
public sealed record HlsFormatSelection(string VideoUrl, string? AudioUrl, long? AvailableAtUnixSeconds);

public static class HlsFormatSelector
{
    private const string NoCodec = "none";

    /// <summary>
    /// The rules, in order:
    /// <list type="number">
    /// <item>Only formats with a url count. A format has video unless its vcodec is "none", and
    /// audio unless its acodec is "none" (a missing codec counts as present, as the tool means
    /// "unknown"); a format with neither (e.g. a storyboard) is never chosen.</item>
    /// <item>A video format must not be taller than <paramref name="maxHeight"/>; a missing
    /// height counts as 0.</item>
    /// <item>A video-only format is a candidate only when an audio-only format exists to pair it
    /// with.</item>
    /// <item>Among the candidates HLS formats come first, then the greater height, then the greater
    /// total bitrate (tbr).</item>
    /// <item>A muxed choice gives AudioUrl null; a video-only choice is paired with the audio-only
    /// format of the greatest audio bitrate (abr, else tbr).</item>
    /// </list>
    /// Null when no candidate is left.
    /// </summary>
    public static HlsFormatSelection? Select(JsonElement formats, int maxHeight)
    {
        if (formats.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        JsonElement? bestAudio = null;
        foreach (var format in formats.EnumerateArray())
        {
            if (HasUrl(format) && !HasVideo(format) && HasAudio(format)
                && (bestAudio is null || AudioBitrate(format) > AudioBitrate(bestAudio.Value)))
            {
                bestAudio = format;
            }
        }

        JsonElement? bestVideo = null;
        foreach (var format in formats.EnumerateArray())
        {
            if (!HasUrl(format) || !HasVideo(format) || Height(format) > maxHeight)
            {
                continue;
            }

            if (!HasAudio(format) && bestAudio is null)
            {
                continue;
            }

            if (bestVideo is null || RanksBefore(format, bestVideo.Value))
            {
                bestVideo = format;
            }
        }

        if (bestVideo is not { } video)
        {
            return null;
        }

        var audio = HasAudio(video) ? (JsonElement?)null : bestAudio;
        var availableAt = Later(
            YtdlpJsonHelper.ReadLong(video, "available_at"),
            audio is { } a ? YtdlpJsonHelper.ReadLong(a, "available_at") : null);

        return new HlsFormatSelection(
            YtdlpJsonHelper.ReadString(video, "url")!,
            audio is { } chosenAudio ? YtdlpJsonHelper.ReadString(chosenAudio, "url") : null,
            availableAt);
    }

    private static bool RanksBefore(JsonElement candidate, JsonElement current)
    {
        var candidateHls = IsHls(candidate);
        if (candidateHls != IsHls(current))
        {
            return candidateHls;
        }

        var candidateHeight = Height(candidate);
        var currentHeight = Height(current);
        if (candidateHeight != currentHeight)
        {
            return candidateHeight > currentHeight;
        }

        return (YtdlpJsonHelper.ReadDouble(candidate, "tbr") ?? 0) > (YtdlpJsonHelper.ReadDouble(current, "tbr") ?? 0);
    }

    private static bool HasUrl(JsonElement format)
        => !string.IsNullOrEmpty(YtdlpJsonHelper.ReadString(format, "url"));

    private static bool HasVideo(JsonElement format)
        => YtdlpJsonHelper.ReadString(format, "vcodec") != NoCodec;

    private static bool HasAudio(JsonElement format)
        => YtdlpJsonHelper.ReadString(format, "acodec") != NoCodec;

    private static bool IsHls(JsonElement format)
        => YtdlpJsonHelper.ReadString(format, "protocol")?.StartsWith("m3u8", StringComparison.Ordinal) == true;

    private static int Height(JsonElement format)
        => YtdlpJsonHelper.ReadInt(format, "height") ?? 0;

    private static double AudioBitrate(JsonElement format)
        => YtdlpJsonHelper.ReadDouble(format, "abr") ?? YtdlpJsonHelper.ReadDouble(format, "tbr") ?? 0;

    private static long? Later(long? first, long? second)
        => first is null ? second : second is null ? first : Math.Max(first.Value, second.Value);
}
