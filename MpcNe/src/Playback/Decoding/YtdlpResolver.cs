/*
 * Runs the external video-site tool as a child process and turns its JSON output into stream
 * links, titles and playlist entries. Probe finds the executable and reads its version output to
 * report whether it is available. The two resolve methods each launch the tool through
 * RunJsonQueryAsync with fixed arguments and a timeout, parse stdout with ParseJson, and read
 * values with YtdlpJsonHelper. The executable path is looked up again on every run and never
 * cached, and failures surface as exceptions except in Probe.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// Each reader returns null unless the key exists and holds the expected JSON kind; a number that
/// doesn't fit also gives null, e.g. 3000000000 is null from ReadInt but a value from ReadLong.
/// </summary>
internal static class YtdlpJsonHelper
{
    public static string? ReadString(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static int? ReadInt(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    public static long? ReadLong(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : null;

    public static double? ReadDouble(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;
}

public readonly record struct YtdlpPlaylistEntryInfo(string Url, string? Title);

/// <summary>
/// TotalCount can exceed Entries.Count when the reported playlist size is larger than the entries
/// kept.
/// </summary>
public readonly record struct YtdlpPlaylistResult(string? Title, int TotalCount, IReadOnlyList<YtdlpPlaylistEntryInfo> Entries);

public static class YtdlpResolver
{
    private const string ExecutableName = "yt-dlp.exe";
    private const int VersionProbeTimeoutMs = 3_000;
    private const int ResolveTimeoutMs = 30_000;
    private const int PlaylistResolveTimeoutMs = 60_000;
    private const int MaxPlaylistEntryCount = 500;

    /// <summary>
    /// Never throws: a missing executable or any failure while reading the version gives false and
    /// empty strings, still carrying the searched paths.
    /// </summary>
    public static YtdlpProbeResult Probe()
    {
        var paths = GetSearchPaths();
        var resolvedPath = ResolveExecutablePath();
        if (resolvedPath is null)
        {
            return new YtdlpProbeResult(false, string.Empty, string.Empty, paths);
        }

        try
        {
            var version = ReadVersion(resolvedPath);
            return new YtdlpProbeResult(true, resolvedPath, version, paths);
        }
        catch
        {
            return new YtdlpProbeResult(false, string.Empty, string.Empty, paths);
        }
    }

    public static IReadOnlyList<string> GetSearchPaths() => ExternalToolResolver.GetSearchPaths();

    private static string? ResolveExecutablePath()
        => ExternalToolResolver.FindOnPathOrAppDir(ExecutableName);

    public static async Task<YtdlpStreamPair> ResolveStreamUrlsAsync(string url, CancellationToken ct)
    {
        // The -- argument keeps a url starting with a dash from being read as an option.
        var json = await RunJsonQueryAsync(["--no-playlist", "-j", "--", url], ResolveTimeoutMs, ct);

        using var doc = ParseJson(json);
        var root = doc.RootElement;

        if (!root.TryGetProperty("formats", out var formats))
        {
            throw new InvalidOperationException("yt-dlp JSON has no 'formats' field");
        }

        // A null selection becomes an exception, so a pair is never returned without a chosen
        // format.
        var selected = HlsFormatSelector.Select(formats, 1080)
            ?? throw new InvalidOperationException("No playable format found in yt-dlp output");

        var title = YtdlpJsonHelper.ReadString(root, "title");
        var extractor = YtdlpJsonHelper.ReadString(root, "extractor");
        var publishedAt = selected.AvailableAtUnixSeconds.HasValue
            ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeSeconds(selected.AvailableAtUnixSeconds.Value)
            : null;

        return new YtdlpStreamPair(
            VideoUrl: selected.VideoUrl,
            AudioUrl: selected.AudioUrl,
            Title: title,
            Extractor: extractor,
            VideoPublishedAt: publishedAt);
    }

    public static async Task<YtdlpPlaylistResult> ResolvePlaylistEntriesAsync(string url, CancellationToken ct)
    {
        // The item range asks for at most the first MaxPlaylistEntryCount entries, and -J returns
        // the whole playlist as one JSON document.
        var json = await RunJsonQueryAsync(
            ["--flat-playlist", "--playlist-items", $"1:{MaxPlaylistEntryCount}", "-J", "--", url],
            PlaylistResolveTimeoutMs,
            ct);

        using var doc = ParseJson(json);
        var root = doc.RootElement;

        var playlistTitle = YtdlpJsonHelper.ReadString(root, "title");
        var entries = new List<YtdlpPlaylistEntryInfo>();
        if (root.TryGetProperty("entries", out var entriesEl) && entriesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in entriesEl.EnumerateArray())
            {
                var entryUrl = YtdlpJsonHelper.ReadString(entry, "url");
                // Entries without a url string are skipped, so Entries may be shorter than the
                // JSON array.
                if (string.IsNullOrEmpty(entryUrl))
                {
                    continue;
                }

                entries.Add(new YtdlpPlaylistEntryInfo(
                    Url: entryUrl,
                    Title: YtdlpJsonHelper.ReadString(entry, "title")));
            }
        }

        // Starts from the kept entries and is raised only by a larger playlist_count, e.g. 500
        // kept and a count of 1200 give 1200, while a count of 300 leaves 500.
        var totalCount = entries.Count;
        if (root.TryGetProperty("playlist_count", out var playlistCountEl)
            && playlistCountEl.ValueKind == JsonValueKind.Number
            && playlistCountEl.TryGetInt32(out var parsedCount)
            && parsedCount > totalCount)
        {
            totalCount = parsedCount;
        }

        return new YtdlpPlaylistResult(playlistTitle, totalCount, entries);
    }

    /// <summary>
    /// Returns stdout only after exit code 0; a missing executable, a failed start or a nonzero
    /// exit each throw instead.
    /// </summary>
    private static async Task<string> RunJsonQueryAsync(IReadOnlyList<string> arguments, int timeoutMs, CancellationToken ct)
    {
        // ArgumentList passes each argument separately, so a url with spaces or quotes stays one
        // argument.
        var psi = new ProcessStartInfo(ResolveExecutablePath() ?? throw new FileNotFoundException("yt-dlp.exe not found"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var arg in arguments)
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start yt-dlp.exe");

        // The linked source cancels the reads and the wait on either caller cancellation or the
        // timeout, whichever comes first.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeoutMs);

        string stdout;
        string stderr;
        try
        {
            // Both reads start before either is awaited, so neither pipe fills up and stalls the
            // child.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(timeoutCts.Token);
            var stderrTask = process.StandardError.ReadToEndAsync(timeoutCts.Token);
            stdout = await stdoutTask;
            stderr = await stderrTask;
            await process.WaitForExitAsync(timeoutCts.Token);
        }
        catch
        {
            // On cancellation, timeout or a read failure the whole process tree is killed before
            // rethrowing, so no child outlives the call.
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw;
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"yt-dlp exited with code {process.ExitCode}: {stderr.Trim()}");
        }

        return stdout;
    }

    /// <summary>
    /// Turns JSON errors into InvalidOperationException, matching the other tool failures; the
    /// caller disposes the returned document.
    /// </summary>
    private static JsonDocument ParseJson(string stdout)
    {
        try
        {
            return JsonDocument.Parse(stdout);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("Failed to parse yt-dlp JSON: " + ex.Message);
        }
    }

    /// <summary>
    /// Blocks for up to VersionProbeTimeoutMs waiting for exit, then up to that long again for the
    /// output reads.
    /// </summary>
    internal static string ReadVersion(string exePath)
    {
        var psi = new ProcessStartInfo(exePath, "--version")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start yt-dlp.exe");
        // ReadToEnd to avoid deadlock on full pipe buffer; timeout via WaitForExit.
        var stdoutTask = process.StandardOutput.ReadToEndAsync();
        var stderrTask = process.StandardError.ReadToEndAsync();

        if (!process.WaitForExit(VersionProbeTimeoutMs))
        {
            try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
            throw new TimeoutException("yt-dlp --version timed out");
        }

        if (!Task.WaitAll([stdoutTask, stderrTask], VersionProbeTimeoutMs))
        {
            throw new TimeoutException("yt-dlp --version stream drain timed out");
        }

        // Only stdout is used; stderr is read just so its pipe cannot fill.
        return stdoutTask.Result.Trim();
    }
}
