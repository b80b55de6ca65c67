/*
 * Finds the Deno script runtime, which the video-site tool needs to read some sites, and reads its
 * version for the About window. The executable is looked up on every call, like the tool itself.
 */
namespace MpcNe.Playback.Decoding;

/// <summary>ResolvedPath and Version are empty strings when Detected is false.</summary>
public readonly record struct DenoProbeResult(
    bool Detected,
    string ResolvedPath,
    string Version,
    IReadOnlyList<string> SearchedLocations);

public static class DenoResolver
{
    private const string ExecutableName = "deno.exe";

    /// <summary>
    /// Never throws: a missing executable, a failed start or a timeout gives false and empty
    /// strings, still carrying the searched paths. Version is the first line of "deno --version"
    /// (e.g. "deno 2.1.4 (stable, release, x86_64-pc-windows-msvc)"), read as the yt-dlp version is.
    /// </summary>
    public static DenoProbeResult Probe()
    {
        var paths = ExternalToolResolver.GetSearchPaths();
        var resolvedPath = ExternalToolResolver.FindOnPathOrAppDir(ExecutableName);
        if (resolvedPath is not null)
        {
            try
            {
                var output = YtdlpResolver.ReadVersion(resolvedPath);
                var newline = output.IndexOfAny(['\r', '\n']);
                return new DenoProbeResult(true, resolvedPath, newline < 0 ? output : output[..newline], paths);
            }
            catch
            {
                // Falls through to the not-detected result.
            }
        }

        return new DenoProbeResult(false, string.Empty, string.Empty, paths);
    }
}
