/*
 * Finds the Deno script runtime, which the video-site tool needs to read some sites, and reads its
 * version for the About window. The executable is looked up on every call, like the tool itself.
 */
using System.Diagnostics;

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
    private const int VersionProbeTimeoutMs = 3_000;

    /// <summary>
    /// Never throws: a missing executable, a failed start, a nonzero exit or a timeout gives false
    /// and empty strings, still carrying the searched paths. Version is the first line of
    /// "deno --version" (e.g. "deno 2.1.4 (stable, release, x86_64-pc-windows-msvc)").
    /// </summary>
    public static DenoProbeResult Probe()
    {
        var paths = ExternalToolResolver.GetSearchPaths();
        var resolvedPath = ExternalToolResolver.FindOnPathOrAppDir(ExecutableName);
        if (resolvedPath is not null)
        {
            try
            {
                var version = ReadVersion(resolvedPath);
                if (version is not null)
                {
                    return new DenoProbeResult(true, resolvedPath, version, paths);
                }
            }
            catch
            {
                // Falls through to the not-detected result.
            }
        }

        return new DenoProbeResult(false, string.Empty, string.Empty, paths);
    }

    /// <summary>The first stdout line, or null on timeout or a nonzero exit.</summary>
    private static string? ReadVersion(string exePath)
    {
        var psi = new ProcessStartInfo(exePath, "--version")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using var process = Process.Start(psi);
        if (process is null)
        {
            return null;
        }

        // Both pipes are drained so a full stderr buffer cannot stall the child.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(VersionProbeTimeoutMs)
            || !Task.WaitAll([stdoutTask, stderrTask], VersionProbeTimeoutMs))
        {
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            return null;
        }

        if (process.ExitCode != 0)
        {
            return null;
        }

        var text = stdoutTask.Result.Trim();
        var newline = text.IndexOfAny(['\r', '\n']);
        return newline < 0 ? text : text[..newline];
    }
}
