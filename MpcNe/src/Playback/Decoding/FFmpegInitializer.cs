/*
 * Binds FFmpeg.AutoGen to the FFmpeg 7.1 shared libraries that ship beside the executable, and
 * reports for the About window and the error paths whether they are there.
 */
using FFmpeg.AutoGen;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

/// <summary>ResolvedPath and Version are empty strings when Detected is false.</summary>
public readonly record struct FFmpegProbeResult(
    bool Detected,
    string ResolvedPath,
    string Version,
    IReadOnlyList<string> SearchedLocations);

public static class FFmpegInitializer
{
    // The libraries the player calls, with the major versions FFmpeg 7.1 (and FFmpeg.AutoGen 7.1.1) use.
    private static readonly (string Name, int Version)[] s_libraries =
    [
        ("avcodec", 61),
        ("avformat", 61),
        ("avutil", 59),
        ("swresample", 5),
        ("swscale", 8),
    ];

    private static readonly object s_lock = new();
    private static bool s_initialized;

    private static string LibraryDirectory => AppContext.BaseDirectory;

    /// <summary>Points FFmpeg.AutoGen at the executable's folder, once.</summary>
    public static void EnsureInitialized()
    {
        lock (s_lock)
        {
            if (s_initialized)
            {
                return;
            }

            ffmpeg.RootPath = LibraryDirectory;
            s_initialized = true;
            AsioDiagnosticLog.Line($"[FFmpeg] RootPath={LibraryDirectory} bundled={HasBundledLibraries()}");
        }
    }

    /// <summary>True when every FFmpeg 7.1 library the player uses is beside the executable.</summary>
    public static bool HasBundledLibraries() =>
        s_libraries.All(library => File.Exists(Path.Combine(LibraryDirectory, FileName(library.Name, library.Version))));

    /// <summary>
    /// Never throws: libraries that are missing or cannot be bound give Detected=false with empty
    /// strings, still naming the folder that was searched.
    /// </summary>
    public static FFmpegProbeResult Probe()
    {
        string[] searched = [LibraryDirectory];
        if (!HasBundledLibraries())
        {
            return new FFmpegProbeResult(false, string.Empty, string.Empty, searched);
        }

        try
        {
            EnsureInitialized();
            string version = "FFmpeg " + ffmpeg.av_version_info();
            return new FFmpegProbeResult(true, Path.Combine(LibraryDirectory, FileName("avcodec", 61)), version, searched);
        }
        catch (Exception ex) when (ex is DllNotFoundException or NotSupportedException or EntryPointNotFoundException or BadImageFormatException)
        {
            AsioDiagnosticLog.Line($"[FFmpeg] probe failed: {ex.GetType().Name}: {ex.Message}");
            return new FFmpegProbeResult(false, string.Empty, string.Empty, searched);
        }
    }

    /// <summary>
    /// Where a source lives, for the diagnostic log: a URL, a DVD title set, a network share, or a
    /// drive with its kind (fixed, removable, network, optical).
    /// </summary>
    public static string DescribeSourceLocation(string path)
    {
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return "url";
        }

        if (path.StartsWith(DvdVobSet.ConcatProtocolPrefix, StringComparison.Ordinal))
        {
            return "dvd-concat";
        }

        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return "unc";
        }

        if (!Path.IsPathRooted(path))
        {
            return "relative";
        }

        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
            return $"drive {drive.Name} ({drive.DriveType})";
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return "drive unknown";
        }
    }

    private static string FileName(string name, int version) =>
        OperatingSystem.IsWindows() ? $"{name}-{version}.dll"
        : OperatingSystem.IsMacOS() ? $"lib{name}.{version}.dylib"
        : $"lib{name}.so.{version}";
}
