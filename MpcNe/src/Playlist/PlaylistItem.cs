/*
 * One line of a loaded playlist before it becomes an entry: the path (local file or URL) and the
 * title the list gave it (#EXTINF in an .m3u8, the site's title of a URL playlist), if any.
 */
namespace MpcNe.Playlist;

public sealed record PlaylistItem(string Path, string? Title);
