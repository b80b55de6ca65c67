/*
 * Decides whether a URL string is a YouTube link the player accepts and, for playlist-only links,
 * pulls out the playlist ID. IsSupported is the gate that every other check passes through first.
 * TryGetPlaylistOnlyId then recognizes either a "/playlist" page carrying a list parameter or a
 * music.youtube.com browse path starting with VL or MPREb_. IsPlaylistOnlyUrl and
 * IsLoginRequiredPlaylistUrl are thin checks over that extracted ID, and the login check matches
 * it against exact IDs and prefixes, both case-sensitive. Only read-only tables are shared between
 * the methods.
 */
namespace MpcNe.Configuration;

/// <summary>
/// Single source of truth for the hosts MPC-NE will accept when
/// playback targets a URL (instead of a local file or a watched filesystem
/// path).
/// </summary>
/// <remarks>
/// YouTube is the only host explicitly supported today. The set is kept as a
/// discrete list so that adding a sibling host is a one-line change here,
/// not a hunt-for-string-literals across the codebase.
/// The match is intentionally host-only: the scheme is not checked.
/// </remarks>
public static class SupportedUrlHosts
{
    /// <summary>
    /// Hosts (case-insensitive, lower-case canonical) whose URLs are accepted.
    /// </summary>
    private static readonly string[] YouTubeHosts =
    {
        "youtube.com",
        "www.youtube.com",
        "m.youtube.com",
        "music.youtube.com", // YouTube Music
        "youtu.be",
    };

    /// <summary>
    /// Path of YouTube's plain playlist pages
    /// (<c>youtube.com/playlist?list=…</c>).
    /// </summary>
    private const string PlaylistPath = "/playlist";

    /// <summary>Query parameter carrying a playlist ID on a playlist URL.</summary>
    private const string ListQueryParam = "list";

    /// <summary>
    /// YouTube Music URL host. YouTube Music uses a different URL
    /// layout than youtube.com: <c>music.youtube.com/browse/VL{id}</c> for
    /// regular playlists and <c>music.youtube.com/browse/MPREb_{id}</c> for
    /// albums. Neither carries a <c>list=</c> query param, so they need a
    /// dedicated prefix detection path.
    /// </summary>
    private const string MusicHost = "music.youtube.com";

    /// <summary>YouTube Music browse page path prefix (case-insensitive match).</summary>
    private const string BrowsePathPrefix = "/browse/";

    /// <summary>
    /// Regular-playlist browse ID prefix used by YouTube Music. The actual
    /// playlist ID is everything after this prefix; we strip it off to return
    /// a clean playlist ID.
    /// </summary>
    private const string VlBrowsePrefix = "VL";

    /// <summary>
    /// Album browse ID prefix used by YouTube Music. The full token
    /// (<c>MPREb_...</c>) is returned verbatim as a playlist ID.
    /// </summary>
    private const string AlbumBrowsePrefix = "MPREb_";

    /// <summary>
    /// <see langword="true"/> iff <paramref name="url"/> parses as an absolute URI
    /// whose host is one of the supported YouTube hosts. Returns
    /// <see langword="false"/> for relative URLs, malformed strings, and any other
    /// host (including the common "looks similar" decoys, e.g.
    /// <c>notyoutube.com</c> or <c>youtube.evil.example</c>).
    /// </summary>
    public static bool IsSupported(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        // Lowercasing makes the lookup case-insensitive against the all-lowercase table. Uri.Host
        // already excludes the port and any user info.
        var host = uri.Host.ToLowerInvariant();
        // This is an exact membership test, so a host missing from the table, such as
        // "gaming.youtube.com" or "notyoutube.com", is rejected.
        return Array.IndexOf(YouTubeHosts, host) >= 0;
    }

    /// <summary>True when <paramref name="url"/> is a bare playlist URL.</summary>
    public static bool IsPlaylistOnlyUrl(string url) =>
        TryGetPlaylistOnlyId(url) is not null;

    /// <summary>True when <paramref name="url"/> names a login-required playlist.</summary>
    public static bool IsLoginRequiredPlaylistUrl(string url)
    {
        // Only bare playlist links can count as login-required. A watch URL with both v= and list=
        // yields null and therefore false.
        var id = TryGetPlaylistOnlyId(url);
        if (id is null) return false;
        // The match is exact and case-sensitive: "WL" matches, but "wl" and "WLx" do not.
        foreach (var known in LoginRequiredPlaylistIds)
            if (string.Equals(id, known, StringComparison.Ordinal)) return true;
        // The prefix match is case-sensitive, so "RDMMabc" matches while "rdmmabc" does not.
        foreach (var prefix in LoginRequiredPlaylistIdPrefixes)
            if (id.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Bare-playlist IDs that require a login.
    /// </summary>
    private static readonly string[] LoginRequiredPlaylistIds =
    {
        "WL",  // Watch Later
        "LL",  // Liked Videos
        "LM",  // Liked Music
    };

    /// <summary>
    /// Login-required playlist-ID prefixes (looked up with
    /// <see cref="StringComparison.Ordinal"/>, exact case).
    /// <list type="bullet">
    ///   <item><c>RDMM</c> / <c>RDTMAK5uy_</c> — YouTube Mix lists.</item>
    /// </list>
    /// </summary>
    private static readonly string[] LoginRequiredPlaylistIdPrefixes =
    {
        "RDMM",
        "RDTMAK5uy_",
    };

    /// <summary>
    /// Returns the bare playlist ID when <paramref name="url"/> is a
    /// playlist-only URL (no specific video), or <see langword="null"/>
    /// otherwise. Covers all supported YouTube and YouTube Music URL forms.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="null"/> for a watch URL with both
    /// <c>?v=…&amp;list=…</c> (the <c>v</c> param makes the video identity
    /// primary and the list is just a cursor, not a play queue).
    /// </remarks>
    private static string? TryGetPlaylistOnlyId(string url)
    {
        // Only URLs on supported hosts can be playlist URLs.
        if (!IsSupported(url)) return null;
        // IsSupported has already shown that the string parses as an absolute URI, so this
        // constructor does not throw.
        var uri = new Uri(url);

        // Case-insensitive: browsers and apps in the wild write the path
        // as `/Playlist` and `/BROWSE/VL…`.
        if (string.Equals(uri.AbsolutePath, PlaylistPath, StringComparison.OrdinalIgnoreCase))
            return TryGetQueryParamValue(uri.Query, ListQueryParam);

        if (!string.Equals(uri.Host, MusicHost, StringComparison.OrdinalIgnoreCase))
            return null;

        if (!uri.AbsolutePath.StartsWith(BrowsePathPrefix, StringComparison.OrdinalIgnoreCase))
            return null;
        // For "/browse/VLPLabc" this gives "VLPLabc". Everything after the prefix is kept,
        // including any further "/" segments.
        var segment = uri.AbsolutePath[BrowsePathPrefix.Length..];

        // Regular playlists come wrapped as `VL{playlistId}` — strip the
        // wrapper so the caller gets a clean playlist ID.
        if (segment.StartsWith(VlBrowsePrefix, StringComparison.Ordinal))
        {
            // Continuing the example, "VLPLabc" becomes "PLabc".
            var unwrapped = segment[VlBrowsePrefix.Length..];
            // A path of exactly "/browse/VL" leaves an empty ID, which is reported as null rather
            // than as an empty playlist ID.
            return unwrapped.Length > 0 ? unwrapped : null;
        }

        // Albums come in as a bare `MPREb_…` browse ID, returned verbatim
        // as the playlist ID.
        if (segment.StartsWith(AlbumBrowsePrefix, StringComparison.Ordinal))
            return segment;

        // Any other browse segment is not treated as a playlist, including one with a lowercase
        // "vl" prefix, because the prefix checks are case-sensitive.
        return null;
    }

    /// <summary>
    /// Token-aware query lookup (not substring) so hypothetical params like
    /// <c>alist</c> / <c>list2</c> don't collide.
    /// </summary>
    private static string? TryGetQueryParamValue(string query, string name)
    {
        // Uri.Query starts with "?" when a query is present and is empty otherwise. An empty query
        // splits into one empty pair, which matches nothing.
        var trimmed = query.TrimStart('?');
        foreach (var pair in trimmed.Split('&'))
        {
            // The parameter name is matched case-insensitively, so "LIST=abc" counts. The first
            // matching pair wins, so "list=&list=abc" returns null because the first value is
            // empty.
            if (pair.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                // The value is taken as it appears in the query string; no unescaping is done
                // here.
                var value = pair[(name.Length + 1)..];
                return value.Length > 0 ? value : null;
            }
        }
        // When no pair is named list, the result is null, so a "/playlist" URL with no list
        // parameter is not playlist-only.
        return null;
    }
}
