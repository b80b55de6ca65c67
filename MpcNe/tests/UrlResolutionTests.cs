/*
 * URL playback: YtdlpResolver runs the yt-dlp stand-in (stubs/yt-dlp/yt-dlp.exe) found on PATH
 * against a media folder made in a temp dir, and HlsFormatSelector picks streams from the formats.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using MpcNe.Configuration;
using MpcNe.Playback.Decoding;

namespace MpcNe.Tests;

public sealed class UrlResolutionTests : IDisposable
{
    /// <summary>
    /// Points at the temp media folder for the length of each test; Dispose clears it.
    /// </summary>
    private const string MediaDirVariable = "MPCNE_YTDLP_MEDIA_DIR";
    /// <summary>
    /// Captured once, before any constructor prepends the temp bin folder, so Dispose and the
    /// missing-tool test can put PATH back exactly as it was.
    /// </summary>
    private static readonly string s_originalPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp root holding bin
    /// and media folders, deleted recursively in Dispose.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("mpcne-url-").FullName;
    private readonly string _binDir;
    private readonly string _mediaDir;

    public UrlResolutionTests()
    {
        _binDir = Directory.CreateDirectory(Path.Combine(_root, "bin")).FullName;
        _mediaDir = Directory.CreateDirectory(Path.Combine(_root, "media")).FullName;
        // A copy with the execute bit set, whatever the checkout kept.
        var tool = Path.Combine(_binDir, "yt-dlp.exe");
        File.Copy(StandInPath(), tool);
        // 0b111_101_101 is mode 755: read, write and execute for the owner, read and execute for
        // group and others.
        File.SetUnixFileMode(tool, (UnixFileMode)0b111_101_101);
        // Prepending puts the copied tool ahead of any other yt-dlp on PATH, so Probe resolves to
        // the copy in the bin folder.
        Environment.SetEnvironmentVariable("PATH", _binDir + Path.PathSeparator + s_originalPath);
        Environment.SetEnvironmentVariable(MediaDirVariable, _mediaDir);
    }

    /// <summary>
    /// PATH and the media variable are process-wide, so they are restored before the temp tree is
    /// deleted.
    /// </summary>
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", s_originalPath);
        Environment.SetEnvironmentVariable(MediaDirVariable, null);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// CallerFilePath supplies this source file's compile-time path; the executable sits two
    /// directory levels above the folder holding this file, under stubs/yt-dlp.
    /// </summary>
    private static string StandInPath([CallerFilePath] string here = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", "yt-dlp", "yt-dlp.exe"));

    /// <summary>
    /// Writes a minimal PCM WAV: a 44-byte header for 2 channels, 44100 Hz and 16-bit samples (byte
    /// rate 44100 × 4, block align 4), then 400 zero bytes, which is 100 frames; the RIFF size 36 +
    /// 400 counts everything after the first 8 bytes.
    /// </summary>
    private static void WriteWav(string path)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + 400); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)2); w.Write(44100); w.Write(44100 * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(400); w.Write(new byte[400]);
    }

    [Fact]
    public async Task WatchUrl_ResolvesToLocalVideoAndAudioStreams()
    {
        var video = Path.Combine(_mediaDir, "vid1.y4m");
        // A Y4M stream with one 64×36 4:2:0 frame: 64 × 36 × 3 / 2 = 3456 bytes, a full luma plane
        // plus two quarter-size chroma planes.
        File.WriteAllBytes(video, [.. "YUV4MPEG2 W64 H36 F25:1 Ip A1:1 C420jpeg\nFRAME\n"u8, .. new byte[64 * 36 * 3 / 2]]);
        var audio = Path.Combine(_mediaDir, "vid1.wav");
        WriteWav(audio);
        // The metadata file supplies the title and an available_at Unix time, which comes back as
        // VideoPublishedAt.
        File.WriteAllText(Path.Combine(_mediaDir, "vid1.txt"), "title=First video\navailable_at=1700000000\n");

        // The id vid1 matches the vid1.* files, and their local paths come back as the video and
        // audio URLs.
        var pair = await YtdlpResolver.ResolveStreamUrlsAsync("https://www.youtube.com/watch?v=vid1", CancellationToken.None);

        Assert.Equal(video, pair.VideoUrl);
        Assert.Equal(audio, pair.AudioUrl);
        Assert.Equal("First video", pair.Title);
        Assert.Equal("YouTube", ExtractorDisplayNames.Format(pair.Extractor!));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1700000000), pair.VideoPublishedAt);
    }

    [Fact]
    public async Task PlaylistUrl_KeepsFirst500EntriesAndReportsTotalCount()
    {
        var list = Directory.CreateDirectory(Path.Combine(_mediaDir, "PLtest")).FullName;
        // 501 files are one past the 500-entry cap; D3 padding keeps the names id000 to id500 in
        // numeric order, so the kept entries end at id499 while TotalCount still reports 501.
        for (var i = 0; i < 501; i++)
        {
            File.WriteAllBytes(Path.Combine(list, $"id{i:D3}.wav"), []);
        }
        File.WriteAllText(Path.Combine(_mediaDir, "PLtest.txt"), "title=Mix\n");
        // Only id000 gets a title file, so the first entry is the one whose title is checked.
        File.WriteAllText(Path.Combine(list, "id000.txt"), "title=Opening\n");

        var result = await YtdlpResolver.ResolvePlaylistEntriesAsync("https://www.youtube.com/playlist?list=PLtest", CancellationToken.None);

        Assert.Equal("Mix", result.Title);
        Assert.Equal(501, result.TotalCount);
        Assert.Equal(500, result.Entries.Count);
        // Entry URLs are rebuilt as watch URLs from the file names, and the title comes from
        // id000.txt.
        Assert.Equal(new YtdlpPlaylistEntryInfo("https://www.youtube.com/watch?v=id000", "Opening"), result.Entries[0]);
        Assert.Equal("https://www.youtube.com/watch?v=id499", result.Entries[^1].Url);
    }

    [Fact]
    public void Probe_ReportsStandInVersionAndPath()
    {
        // Finds the copied executable through the PATH the constructor set and reports its
        // version.
        var probe = YtdlpResolver.Probe();

        Assert.True(probe.Detected);
        Assert.Equal(Path.Combine(_binDir, "yt-dlp.exe"), probe.ResolvedPath);
        Assert.Equal("2025.01.01-mpcne-stand-in", probe.Version);
    }

    [Fact]
    public async Task UnknownIdAndMissingTool_RaiseWhatMainWindowCatches()
    {
        // An id with no matching media makes the resolver throw an InvalidOperationException whose
        // message names the id.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(
            () => YtdlpResolver.ResolveStreamUrlsAsync("https://youtu.be/nosuchid", CancellationToken.None));
        Assert.Contains("nosuchid", unknown.Message);

        // Dropping the temp bin folder from PATH leaves no yt-dlp to find, so resolving throws
        // FileNotFoundException and Probe reports it as undetected; this relies on the original
        // PATH having no yt-dlp of its own.
        Environment.SetEnvironmentVariable("PATH", s_originalPath);
        await Assert.ThrowsAsync<FileNotFoundException>(
            () => YtdlpResolver.ResolvePlaylistEntriesAsync("https://www.youtube.com/playlist?list=PLtest", CancellationToken.None));
        var probe = YtdlpResolver.Probe();
        Assert.False(probe.Detected);
    }

    [Fact]
    public void HlsFormatSelector_PrefersHlsThenHeightWithinCapAndPairsVideoOnlyWithAudio()
    {
        // Has no protocol and neither codec, and no case below selects it.
        const string storyboard = """{"url":"sb","vcodec":"none","acodec":"none"}""";
        const string hls360 = """{"url":"hls360","protocol":"m3u8_native","vcodec":"avc1","acodec":"mp4a","height":360}""";
        const string video2160 = """{"url":"v2160","protocol":"https","vcodec":"vp9","acodec":"none","height":2160}""";
        const string video1080 = """{"url":"v1080","protocol":"https","vcodec":"avc1","acodec":"none","height":1080,"available_at":1700000000}""";
        const string muxed720 = """{"url":"m720","protocol":"https","vcodec":"avc1","acodec":"mp4a","height":720}""";
        // audio128 comes after audio48 in the first two calls, so picking a128 shows the choice
        // goes by abr and not by order; its available_at of 1700000100 is later than video1080's
        // 1700000000, which is why the pair reports 1700000100.
        const string audio128 = """{"url":"a128","protocol":"https","vcodec":"none","acodec":"opus","abr":128,"available_at":1700000100}""";
        const string audio48 = """{"url":"a48","protocol":"https","vcodec":"none","acodec":"opus","abr":48}""";

        // Joins the format objects into one JSON array and passes its root element with the height
        // cap.
        static HlsFormatSelection? Select(int maxHeight, params string[] formats)
        {
            using var doc = JsonDocument.Parse("[" + string.Join(",", formats) + "]");
            return HlsFormatSelector.Select(doc.RootElement, maxHeight);
        }

        // HLS first, even below a taller format; muxed, so no separate audio.
        Assert.Equal(new HlsFormatSelection("hls360", null, null),
            Select(1080, storyboard, video2160, video1080, muxed720, audio48, audio128, hls360));
        // Without HLS: the tallest within the cap, paired with the best audio; the later available_at.
        Assert.Equal(new HlsFormatSelection("v1080", "a128", 1700000100),
            Select(1080, storyboard, video2160, video1080, muxed720, audio48, audio128));
        // A lower cap leaves the muxed format.
        Assert.Equal(new HlsFormatSelection("m720", null, null),
            Select(720, video2160, video1080, muxed720, audio128));
        // Video-only formats need an audio-only format to pair with.
        Assert.Equal(new HlsFormatSelection("m720", null, null),
            Select(1080, storyboard, video1080, muxed720));
        // video2160 is over the 1080 cap and no other format carries video, so nothing is selected
        // and the result is null.
        Assert.Null(Select(1080, storyboard, video2160, audio128));
    }
}
