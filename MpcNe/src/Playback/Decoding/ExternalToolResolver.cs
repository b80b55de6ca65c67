/*
 * Finds the external command-line tools (the video-site downloader and the script runtime it
 * uses) by file name: first in each folder of the PATH environment variable, in order, then in
 * the program's own folder. Nothing is cached, so a tool installed while the player runs is
 * found on the next lookup.
 */
namespace MpcNe.Playback.Decoding;

public static class ExternalToolResolver
{
    /// <summary>
    /// The folders searched, in search order: the PATH entries (empty entries and surrounding
    /// quotes dropped, duplicates kept once), then the program's folder.
    /// </summary>
    public static IReadOnlyList<string> GetSearchPaths()
    {
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var paths = new List<string>();
        var pathVariable = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var entry in pathVariable.Split(Path.PathSeparator))
        {
            var dir = entry.Trim().Trim('"');
            if (dir.Length > 0 && !paths.Contains(dir, comparer))
            {
                paths.Add(dir);
            }
        }

        var appDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (!paths.Contains(appDir, comparer))
        {
            paths.Add(appDir);
        }

        return paths;
    }

    /// <summary>
    /// Full path of the first file called <paramref name="fileName"/> in the folders of
    /// <see cref="GetSearchPaths"/>, or null when none holds it.
    /// </summary>
    public static string? FindOnPathOrAppDir(string fileName)
    {
        foreach (var dir in GetSearchPaths())
        {
            var candidate = Path.GetFullPath(Path.Combine(dir, fileName));
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
