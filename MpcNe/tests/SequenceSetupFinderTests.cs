/*
 * Tests SequenceSetupFinder on folder trees of empty files under a temp root. FindPerBinSetupFiles
 * is expected to return the root's direct subfolders and, for each one, a single setup file:
 * u-setup_N or u_setup_N in any case, with a .wav or .mp4 extension or none, the lowest N winning.
 * IsVideoExtension must tell .mp4 from .wav and from no extension. Touch creates any missing
 * folders.
 */
using MpcNe.Playback;

namespace MpcNe.Tests;

public class SequenceSetupFinderTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "mpcne-seq-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates every missing folder on the way, including the root itself on first use.
    /// </summary>
    private string Touch(string relativePath)
    {
        var path = Path.Combine(_root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, []);
        return path;
    }

    [Fact]
    public void FindsTheSetupFileOfEachBinAndTellsVideoFromAudio()
    {
        var sound = Touch("bin サウンド_01/u-setup_1.wav");
        var video = Touch("bin 動画_01/u_setup_1.mp4");
        var bare = Touch("bin other/u-setup_1");
        Touch("notes/readme.txt");

        var (setupFiles, subdirs) = SequenceSetupFinder.FindPerBinSetupFiles(_root);

        // All four direct subfolders count, including "notes", which holds no setup file.
        Assert.Equal(4, subdirs.Count);
        Assert.Equal(new[] { bare, sound, video }, setupFiles);
        Assert.True(SequenceSetupFinder.IsVideoExtension(Path.GetExtension(video)));
        Assert.False(SequenceSetupFinder.IsVideoExtension(Path.GetExtension(sound)));
        Assert.False(SequenceSetupFinder.IsVideoExtension(Path.GetExtension(bare)));
    }

    [Fact]
    public void MatchingRules()
    {
        // The lowest number wins within a bin, whatever the case of the name.
        Touch("a/u-setup_02.wav");
        // Its 1 beats the 02 of the .wav despite the upper-case name.
        var lowest = Touch("a/U-SETUP_1.MP4");
        // Not setup files: another extension, no prefix, a nested folder, the base folder itself.
        Touch("b/u-setup_1.txt");
        Touch("b/setup_1.wav");
        Touch("b/_setup_1.wav");
        Touch("b/u-setup_x.wav");
        Touch("c/deeper/u-setup_1.wav");
        Touch("u-setup_1.wav");

        var (setupFiles, subdirs) = SequenceSetupFinder.FindPerBinSetupFiles(_root);

        Assert.Equal(new[] { lowest }, setupFiles);
        // "c" is listed as a subfolder even though its only candidate is nested one level deeper
        // and is not picked.
        Assert.Equal(new[] { "a", "b", "c" }, subdirs.Select(Path.GetFileName));
        // A root that does not exist gives no subfolders instead of throwing.
        Assert.Empty(SequenceSetupFinder.FindPerBinSetupFiles(Path.Combine(_root, "missing")).subdirs);
    }
}
