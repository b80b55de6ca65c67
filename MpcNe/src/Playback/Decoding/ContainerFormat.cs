/*
 * Names of containers as the status bar shows them, and which containers can only carry one codec
 * (so naming the codec beside the container says nothing new).
 */
namespace MpcNe.Playback.Decoding;

public static class ContainerFormat
{
    // Container display name -> the only codec it carries.
    private static readonly Dictionary<string, string> s_impliedCodecs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WAV"] = "PCM",
        ["AIFF"] = "PCM",
        ["FLAC"] = "FLAC",
        ["MP3"] = "MP3",
        ["AAC"] = "AAC",
        ["DSF"] = "DSD",
        ["DFF"] = "DSD",
        ["APE"] = "APE",
        ["WavPack"] = "WavPack",
    };

    /// <summary>True when the container holds nothing but this codec (WAV and PCM, DSF and DSD).</summary>
    public static bool ContainerImpliesCodec(string container, string codec) =>
        s_impliedCodecs.TryGetValue(container, out var implied)
        && string.Equals(implied, codec, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Display name for a demuxer name ("mov,mp4,m4a,3gp,3g2,mj2" -> "MP4"); unknown demuxers
    /// show their first name in capitals.
    /// </summary>
    internal static string DisplayName(string demuxerName)
    {
        string first = demuxerName.Split(',')[0];
        return first switch
        {
            "mov" => "MP4",
            "matroska" => "Matroska",
            "ogg" => "Ogg",
            "mpeg" => "MPEG-PS",
            "mpegts" => "MPEG-TS",
            "iff" => "DFF",
            "wv" => "WavPack",
            _ => first.ToUpperInvariant(),
        };
    }
}
