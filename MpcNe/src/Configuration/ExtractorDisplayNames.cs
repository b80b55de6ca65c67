/*
 * Turns the extractor name that the video-site tool reports (e.g. "youtube", "youtube:tab") into
 * the site name shown in brackets before the title in the window title.
 */
namespace MpcNe.Configuration;

public static class ExtractorDisplayNames
{
    /// <summary>Site names by extractor family (the part before any ':'), case-insensitive.</summary>
    private static readonly Dictionary<string, string> s_siteNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["youtube"] = "YouTube",
    };

    /// <summary>
    /// The site name for <paramref name="label"/>'s extractor family, e.g. "youtube:tab" gives
    /// "YouTube"; a label of an unknown family is returned unchanged.
    /// </summary>
    public static string Format(string label)
    {
        var colon = label.IndexOf(':');
        var family = colon < 0 ? label : label[..colon];
        return s_siteNames.TryGetValue(family, out var name) ? name : label;
    }
}
