/*
 * Tests the playlist layer. PlaylistStore loads M3U8 files, saves, renames and deletes named
 * playlists, and sanitises names into file names. PlaylistViewModel sorts in natural order and
 * moves next, previous, repeat and shuffle, observed through PlayRequested. Tag reading is
 * reported through TagsLoaded. Each instance works in its own temp folder, created in the
 * constructor and deleted on dispose. WriteTaggedWav writes WAVs carrying INFO tags, and
 * CountingContext counts the callbacks the view model posts.
 */
using System.Text;
using MpcNe.Playlist;

namespace MpcNe.Tests;

public class PlaylistTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mpcne-playlist-" + Guid.NewGuid().ToString("N"));

    public PlaylistTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void HandWrittenM3u8LoadsTitlesRelativePathsAndUrls()
    {
        string listPath = Path.Combine(_dir, "list.m3u8");
        // Covers a BOM, comment lines, a blank line, an unknown directive, CRLF endings and a
        // title containing a comma. The expected items show the relative path resolved against the
        // list's folder, the title kept whole after the first comma, and a null title where no
        // EXTINF precedes a path.
        File.WriteAllText(listPath,
            "#EXTM3U\n# a comment\n#EXTINF:185,First Song\nsub/01 first.flac\n\n" +
            "#PLAYLIST:ignored\n/abs/02.mp3\n#EXTINF:-1,Clip, with comma\r\nhttps://video.example/watch?v=abc\r\n",
            new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        var items = PlaylistStore.LoadFromFile(listPath);

        Assert.Equal(
            [
                new PlaylistItem(Path.Combine(_dir, "sub", "01 first.flac"), "First Song"),
                new PlaylistItem("/abs/02.mp3", null),
                new PlaylistItem("https://video.example/watch?v=abc", "Clip, with comma"),
            ],
            items);
        // A missing file loads as an empty list instead of throwing.
        Assert.Empty(PlaylistStore.LoadFromFile(Path.Combine(_dir, "missing.m3u8")));
    }

    [Fact]
    public void SavedPlaylistReloadsTheSameAndRenameOntoATakenNameFails()
    {
        var store = new PlaylistStore(PlaylistKind.Video);
        // GUID suffixes keep these names from clashing with anything already in the store; the
        // finally block deletes them again.
        string a = "a-" + Guid.NewGuid().ToString("N");
        string b = "b-" + Guid.NewGuid().ToString("N");
        var local = PlaylistEntry.FromVideo(Path.Combine(_dir, "movie 1.mkv"));
        var url = PlaylistEntry.FromVideo("https://video.example/watch?v=xyz");
        // The tagged title is saved along with the URL and returned as that item's title on load;
        // the untagged local file loads with a null title.
        url.SetTagInfo("Resolved title", null, null, null, TimeSpan.Zero);
        try
        {
            Assert.True(store.Save(a, [local, url]));
            Assert.True(store.Save(b, [url]));
            Assert.Contains(a, store.ListNames());
            Assert.Equal(
                [new PlaylistItem(local.FilePath, null), new PlaylistItem(url.FilePath, "Resolved title")],
                store.Load(a));

            // Renaming onto a taken name fails and leaves both lists intact: a still has 2 items
            // and b has 1.
            Assert.False(store.Rename(a, b));
            Assert.Equal(2, store.Load(a).Count);
            Assert.Single(store.Load(b));

            string c = "c-" + Guid.NewGuid().ToString("N");
            Assert.True(store.Rename(b, c));
            Assert.False(store.Exists(b));
            Assert.True(store.Delete(c));
            Assert.False(store.Exists(c));
        }
        finally
        {
            store.Delete(a);
            // b was already renamed away when the test passes, so the return value of Delete is
            // ignored here.
            store.Delete(b);
        }
    }

    [Fact]
    public void SanitizeNameMakesAFileNameOrRefuses()
    {
        // "/", ":" and "|" become "_" and the outer spaces are trimmed: "  AC/DC - Live: 1|2  "
        // gives "AC_DC - Live_ 1_2".
        Assert.Equal("AC_DC - Live_ 1_2", PlaylistStore.SanitizeName("  AC/DC - Live: 1|2  "));
        // Trailing dots and spaces are stripped together: "Vol. 2. . " gives "Vol. 2".
        Assert.Equal("Vol. 2", PlaylistStore.SanitizeName("Vol. 2. . "));
        // Reserved device names get a "_" prefix regardless of case, and also with an extension. A
        // name that only starts with one, such as "CONCERT", is left alone.
        Assert.Equal("_con", PlaylistStore.SanitizeName("con"));
        Assert.Equal("_LPT1.old", PlaylistStore.SanitizeName("LPT1.old"));
        Assert.Equal("CONCERT", PlaylistStore.SanitizeName("CONCERT"));
        // Null when nothing usable remains after trimming, and for null input.
        Assert.Null(PlaylistStore.SanitizeName("   "));
        Assert.Null(PlaylistStore.SanitizeName(".."));
        Assert.Null(PlaylistStore.SanitizeName(null));
    }

    [Fact]
    public void EntriesAreInNaturalOrderAndAppendsFollow()
    {
        var vm = new PlaylistViewModel();
        // Numbers compare by value and letter case is ignored: 1, 2, 02b, 10.
        vm.ReplaceWithSorted(["/m/track 10.flac", "/m/Track 2.flac", "/m/track 1.flac", "/m/track 02b.flac"]);
        // The appended batch is sorted on its own and placed after the existing entries, so "a 9"
        // follows "track 10".
        vm.AppendSorted(["/m/a 9.flac", "/m/a 10.flac"]);

        Assert.Equal(
            ["track 1.flac", "Track 2.flac", "track 02b.flac", "track 10.flac", "a 9.flac", "a 10.flac"],
            vm.Entries.Select(e => e.DisplayName));
        Assert.True(vm.IsDirty);
        vm.MarkClean();
        Assert.False(vm.IsDirty);
        // When digit runs have equal value, "x2" still sorts before "x02".
        Assert.True(NaturalStringComparer.Instance.Compare("x2", "x02") < 0);
    }

    [Fact]
    public void NextPreviousAndRepeatModesFollowTheList()
    {
        var vm = new PlaylistViewModel();
        var played = new List<string>();
        vm.PlayRequested += (_, e) => played.Add(e.FilePath);
        vm.ReplaceWithSorted(["https://v.example/1", "https://v.example/2", "https://v.example/3"]);

        // MainWindow.AdvanceToNextByRepeatMode: All wraps by MoveTo(0), Off stops; One repeats.
        void EndOfMedia(bool repeatAll)
        {
            if (!vm.TryAdvanceToNext() && repeatAll)
            {
                vm.MoveTo(0);
            }
        }

        // With no current entry there is nothing to advance from.
        Assert.False(vm.TryAdvanceToNext());
        vm.MoveTo(0);
        EndOfMedia(repeatAll: false);
        EndOfMedia(repeatAll: false);
        EndOfMedia(repeatAll: false);
        // The third end of media fails at the last entry without repeat; the current entry stays
        // on 3 and is still marked.
        Assert.Equal(["https://v.example/1", "https://v.example/2", "https://v.example/3"], played);
        Assert.True(vm.CurrentEntry!.IsCurrent);

        EndOfMedia(repeatAll: true);
        Assert.False(vm.TryAdvanceToPrevious());
        vm.RepeatCurrent();
        Assert.True(vm.TryAdvanceToNext());
        Assert.True(vm.TryAdvanceToPrevious());
        // The wrap plays 1; Previous at the first entry fails; RepeatCurrent plays 1 again; Next
        // plays 2; Previous plays 1.
        Assert.Equal(["https://v.example/1", "https://v.example/1", "https://v.example/2", "https://v.example/1"], played[3..]);

        var previous = vm.CurrentEntry!;
        vm.ClearCurrentMarker();
        Assert.False(previous.IsCurrent);
        Assert.False(vm.TryAdvanceToNext());
        // After ClearCurrentMarker nothing is current, so Next fails and no eighth play is
        // requested.
        Assert.Equal(7, played.Count);
    }

    [Fact]
    public void ShuffledListPlaysEveryEntryOnceFromThePickedOne()
    {
        var vm = new PlaylistViewModel();
        var played = new List<PlaylistEntry>();
        vm.PlayRequested += (_, e) => played.Add(e);
        // 12 entries in shuffled order.
        vm.ReplaceWithSorted(Enumerable.Range(1, 12).Select(i => $"https://v.example/{i}"), shuffle: true);

        vm.MoveTo(4);
        while (vm.TryAdvanceToNext())
        {
        }

        Assert.Same(vm.Entries[4], played[0]);
        Assert.Equal(vm.Entries.ToHashSet(), played.ToHashSet());
        Assert.Equal(12, played.Count);
        Assert.True(vm.TryAdvanceToPrevious());
        // 12 plays cover every entry once, starting with the one picked by MoveTo(4). Previous
        // then replays the eleventh, played[10], as the 13th play.
        Assert.Same(played[10], played[^1]);
    }

    [Fact]
    public async Task TagsOfOneAlbumAreUniformAndOfMixedFilesNot()
    {
        WriteTaggedWav("01.wav", "Intro", "The Band", "First Album");
        WriteTaggedWav("02.wav", "Song", "The Band", "First Album");
        // Two files share artist and album, and the third differs in album only.
        WriteTaggedWav("03.wav", "Other", "The Band", "Second Album");
        var context = new CountingContext();
        // The view model is built while CountingContext is current. Posts > 2 below expects its
        // tag updates to go through that context even after it is no longer current.
        SynchronizationContext.SetSynchronizationContext(context);
        PlaylistViewModel vm;
        try
        {
            vm = new PlaylistViewModel();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }

        var album = await LoadAndWaitForTags(vm, "01.wav", "02.wav");
        // Uniform artist and album are reported with their values, and the display names come from
        // the INAM titles.
        Assert.Equal(new PlaylistViewModel.TagsLoadedInfo(true, "The Band", "First Album"), album);
        Assert.Equal(["Intro", "Song"], vm.Entries.Select(e => e.DisplayName));
        Assert.True(vm.Entries[0].Duration > TimeSpan.Zero);
        Assert.True(context.Posts > 2);

        var mixed = await LoadAndWaitForTags(vm, "02.wav", "03.wav");
        Assert.False(mixed.UniformArtistAndAlbum);
        // Differing albums make the result non-uniform, with a null album.
        Assert.Null(mixed.Album);
    }

    private async Task<PlaylistViewModel.TagsLoadedInfo> LoadAndWaitForTags(PlaylistViewModel vm, params string[] names)
    {
        var done = new TaskCompletionSource<PlaylistViewModel.TagsLoadedInfo>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<PlaylistViewModel.TagsLoadedInfo> handler = (_, info) => done.TrySetResult(info);
        vm.TagsLoaded += handler;
        vm.ReplaceWithSorted(names.Select(n => Path.Combine(_dir, n)));
        var info = await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // The handler is removed again so each call waits only for its own load.
        vm.TagsLoaded -= handler;
        return info;
    }

    /// <summary>A 0.1 s mono 8 kHz WAV with a LIST/INFO chunk (INAM title, IART artist, IPRD album).</summary>
    private void WriteTaggedWav(string name, string title, string artist, string album)
    {
        var info = new MemoryStream();
        var w = new BinaryWriter(info);
        w.Write("INFO"u8);
        foreach (var (id, text) in new[] { ("INAM", title), ("IART", artist), ("IPRD", album) })
        {
            // Values are UTF-8 with a trailing NUL. An odd length gets one pad byte that the
            // length field does not count: "Song\0" is 5 bytes plus a pad, "Intro\0" is 6 bytes
            // with none.
            byte[] value = Encoding.UTF8.GetBytes(text + "\0");
            w.Write(Encoding.ASCII.GetBytes(id));
            w.Write(value.Length);
            w.Write(value);
            if (value.Length % 2 == 1)
            {
                w.Write((byte)0);
            }
        }

        // 1600 bytes are 800 16-bit samples at 8 kHz, which is 0.1 s.
        var samples = new byte[1600];
        var file = new BinaryWriter(File.Create(Path.Combine(_dir, name)));
        file.Write("RIFF"u8);
        // RIFF size = "WAVE" (4) + fmt chunk (8 + 16) + LIST chunk (8 + info) + data chunk (8 +
        // 1600).
        file.Write(4 + (8 + 16) + (8 + (int)info.Length) + (8 + samples.Length));
        file.Write("WAVEfmt "u8);
        file.Write(16);
        file.Write((short)1);
        file.Write((short)1);
        file.Write(8000);
        file.Write(16000);
        file.Write((short)2);
        file.Write((short)16);
        file.Write("LIST"u8);
        file.Write((int)info.Length);
        file.Write(info.ToArray());
        file.Write("data"u8);
        file.Write(samples.Length);
        file.Write(samples);
        // Disposing flushes and closes the file, so it is complete before the playlist reads it.
        file.Dispose();
    }

    /// <summary>Runs each posted callback at once, in order (as the UI thread would), and counts them.</summary>
    private sealed class CountingContext : SynchronizationContext
    {
        /// <summary>
        /// A public field so Interlocked.Increment can take it by ref.
        /// </summary>
        public int Posts;

        public override void Post(SendOrPostCallback d, object? state)
        {
            Interlocked.Increment(ref Posts);
            // Runs the callback synchronously on the posting thread.
            d(state);
        }
    }
}
