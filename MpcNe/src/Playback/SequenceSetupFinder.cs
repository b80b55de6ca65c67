/*
 * Finds the setup files of a sequence run. The base folder holds one sub-folder per "bin" (for
 * example "bin サウンド_01", "bin 動画_01"); each bin holds its setup file, named
 * "<prefix>_setup_<N>" or "<prefix>-setup_<N>" ("u-setup_1.wav", "u_setup_01.mp4", "u-setup_1"),
 * with a supported audio or video extension or none at all. Only the base folder's direct
 * sub-folders are bins and only their top-level files count; names compare case-insensitively.
 * A bin with several setup files gives the one with the lowest number (then the first by name).
 */
using System.Text.RegularExpressions;
using MpcNe.Configuration;

namespace MpcNe.Playback;

public static partial class SequenceSetupFinder
{
    [GeneratedRegex(@"^.+[_-]setup_(?<number>\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SetupNamePattern();

    /// <summary>
    /// Scans the sub-folders of <paramref name="folder"/>: <c>setupFiles</c> holds the full path of each
    /// bin's setup file, in bin order; <c>subdirs</c> the full paths of all sub-folders examined.
    /// A folder that cannot be read gives no setup file.
    /// </summary>
    public static (IReadOnlyList<string> setupFiles, IReadOnlyList<string> subdirs) FindPerBinSetupFiles(string folder)
    {
        var subdirs = new List<string>();
        var setupFiles = new List<string>();
        try
        {
            subdirs.AddRange(Directory.EnumerateDirectories(folder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (setupFiles, subdirs);
        }
        subdirs.Sort(StringComparer.OrdinalIgnoreCase);

        foreach (var subdir in subdirs)
        {
            if (TryFindSetupFile(subdir) is { } setupFile)
            {
                setupFiles.Add(setupFile);
            }
        }
        return (setupFiles, subdirs);
    }

    /// <summary>True for a dotted extension (".mp4") of a supported video format, compared case-insensitively.</summary>
    public static bool IsVideoExtension(string ext) => SupportedVideoFormats.DottedExtensions.Contains(ext);

    private static string? TryFindSetupFile(string subdir)
    {
        IEnumerable<string> files;
        try
        {
            files = Directory.GetFiles(subdir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return files
            .Select(path => (path, number: SetupNumber(Path.GetFileName(path))))
            .Where(f => f.number is not null)
            .OrderBy(f => f.number)
            .ThenBy(f => Path.GetFileName(f.path), StringComparer.OrdinalIgnoreCase)
            .Select(f => f.path)
            .FirstOrDefault();
    }

    /// <summary>The N of a setup file name (with a supported media extension or none), or null for any other name.</summary>
    private static long? SetupNumber(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        var baseName = ext.Length == 0 ? fileName
            : IsVideoExtension(ext) || SupportedAudioFormats.DottedExtensions.Contains(ext) ? Path.GetFileNameWithoutExtension(fileName)
            : null;
        if (baseName is null)
        {
            return null;
        }
        var match = SetupNamePattern().Match(baseName);
        return match.Success && long.TryParse(match.Groups["number"].Value, out var number) ? number : null;
    }
}
