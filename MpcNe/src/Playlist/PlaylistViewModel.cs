/*
 * The playlist that is shown and played, free of WPF: the entries (bound by the playlist pane),
 * the entry being played, the order of play (the list's order, or a shuffled round that starts at
 * the entry picked), whether the list changed since it was last saved, and the tags of the loaded
 * files, read in the background. Every play goes out through PlayRequested, which MainWindow
 * answers by opening the entry; TagsLoaded and the tag updates arrive on the
 * SynchronizationContext that created the model (the UI thread in the app).
 */
using System.Collections.ObjectModel;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;

namespace MpcNe.Playlist;

public sealed class PlaylistViewModel
{
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    /// <summary>The shuffled order of play of the current round (shuffle on only).</summary>
    private readonly List<PlaylistEntry> _shuffleOrder = [];
    private PlaylistEntry? _currentEntry;
    private bool _shuffleOn;
    /// <summary>Cancelled when the entries whose tags are being read leave the list.</summary>
    private CancellationTokenSource _tagLoadCts = new();

    /// <summary>
    /// The tags of one load, once all are read: whether every music file of it names the same
    /// artist and album, and which (null when not uniform).
    /// </summary>
    public sealed record TagsLoadedInfo(bool UniformArtistAndAlbum, string? Artist, string? Album);

    /// <summary>The entry is to be played: picked by the user, or reached by next / previous / repeat.</summary>
    public event EventHandler<PlaylistEntry>? PlayRequested;

    /// <summary>The background tag reading of a load has finished.</summary>
    public event EventHandler<TagsLoadedInfo>? TagsLoaded;

    public ObservableCollection<PlaylistEntry> Entries { get; } = [];

    public bool HasEntries => Entries.Count > 0;

    /// <summary>The entry being played; null when none of the list is.</summary>
    public PlaylistEntry? CurrentEntry => _currentEntry;

    /// <summary>True once the entries changed after the last MarkClean (the saved playlist is behind).</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Adds <paramref name="paths"/> in natural order after the present entries.</summary>
    public void AppendSorted(IEnumerable<string> paths) => Add(SortedItems(paths));

    /// <summary>
    /// Replaces the entries with <paramref name="paths"/> in natural order. With <paramref name="shuffle"/>
    /// the list plays in shuffled order until it is replaced or cleared.
    /// </summary>
    public void ReplaceWithSorted(IEnumerable<string> paths, bool shuffle = false)
    {
        RemoveAll();
        _shuffleOn = shuffle;
        Add(SortedItems(paths));
    }

    /// <summary>Replaces the entries with <paramref name="items"/> in their own order (a playlist file, a site's list).</summary>
    public void ReplaceWith(IEnumerable<PlaylistItem> items)
    {
        RemoveAll();
        Add(items.ToList());
    }

    public void Clear()
    {
        RemoveAll();
        IsDirty = true;
    }

    public void MarkClean() => IsDirty = false;

    /// <summary>Something outside the list is played: no entry is current any more.</summary>
    public void ClearCurrentMarker() => SetCurrent(null);

    /// <summary>Plays <paramref name="entry"/> (double click, Enter); with shuffle on a new round starts at it.</summary>
    public void RequestPlay(PlaylistEntry entry)
    {
        if (!Entries.Contains(entry))
        {
            return;
        }
        if (_shuffleOn)
        {
            StartShuffleRound(entry);
        }
        Play(entry);
    }

    /// <summary>Plays the entry at <paramref name="index"/> of the list.</summary>
    public void MoveTo(int index)
    {
        if (index >= 0 && index < Entries.Count)
        {
            RequestPlay(Entries[index]);
        }
    }

    /// <summary>Plays the current entry again (repeat one).</summary>
    public void RepeatCurrent()
    {
        if (_currentEntry is { } entry)
        {
            Play(entry);
        }
    }

    /// <summary>Plays the entry after the current one; false (nothing played) at the end of the order or with no current entry.</summary>
    public bool TryAdvanceToNext() => TryAdvance(+1);

    /// <summary>Plays the entry before the current one; false (nothing played) at the start of the order or with no current entry.</summary>
    public bool TryAdvanceToPrevious() => TryAdvance(-1);

    private bool TryAdvance(int step)
    {
        if (_currentEntry is null)
        {
            return false;
        }
        IList<PlaylistEntry> order = _shuffleOn ? _shuffleOrder : Entries;
        int position = order.IndexOf(_currentEntry);
        int target = position + step;
        if (position < 0 || target < 0 || target >= order.Count)
        {
            return false;
        }
        Play(order[target]);
        return true;
    }

    private void Play(PlaylistEntry entry)
    {
        SetCurrent(entry);
        PlayRequested?.Invoke(this, entry);
    }

    private void SetCurrent(PlaylistEntry? entry)
    {
        if (_currentEntry is not null)
        {
            _currentEntry.IsCurrent = false;
        }
        _currentEntry = entry;
        if (entry is not null)
        {
            entry.IsCurrent = true;
        }
    }

    /// <summary>The round plays <paramref name="first"/>, then every other entry once, in random order.</summary>
    private void StartShuffleRound(PlaylistEntry first)
    {
        var others = Entries.Where(e => !ReferenceEquals(e, first)).ToArray();
        Random.Shared.Shuffle(others);
        _shuffleOrder.Clear();
        _shuffleOrder.Add(first);
        _shuffleOrder.AddRange(others);
    }

    private static List<PlaylistItem> SortedItems(IEnumerable<string> paths) =>
        paths.Order(NaturalStringComparer.Instance).Select(p => new PlaylistItem(p, null)).ToList();

    private void RemoveAll()
    {
        _tagLoadCts.Cancel();
        _tagLoadCts = new CancellationTokenSource();
        SetCurrent(null);
        Entries.Clear();
        _shuffleOrder.Clear();
        _shuffleOn = false;
    }

    private void Add(IReadOnlyList<PlaylistItem> items)
    {
        var added = items.Select(PlaylistEntry.FromItem).ToList();
        int roundPosition = _currentEntry is null ? -1 : _shuffleOrder.IndexOf(_currentEntry);
        foreach (var entry in added)
        {
            Entries.Add(entry);
            // Entries added during a shuffled round are played later in this round.
            if (_shuffleOn && _shuffleOrder.Count > 0)
            {
                _shuffleOrder.Insert(Random.Shared.Next(roundPosition + 1, _shuffleOrder.Count + 1), entry);
            }
        }
        IsDirty = true;
        LoadTagsInBackground(added);
    }

    /// <summary>
    /// Reads the tags of the music files of <paramref name="entries"/> one by one on a worker thread,
    /// hands each result to its entry and ends with TagsLoaded; all of it on the creator's context,
    /// and nothing once the entries have been removed.
    /// </summary>
    private void LoadTagsInBackground(IReadOnlyList<PlaylistEntry> entries)
    {
        var token = _tagLoadCts.Token;
        var musicFiles = entries.Where(e => e.Kind == PlaylistKind.Music && !PlaylistEntry.IsUrl(e.FilePath)).ToList();
        Task.Run(() =>
        {
            var tagsRead = new List<FileTags?>(musicFiles.Count);
            foreach (var entry in musicFiles)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                var tags = ReadTags(entry.FilePath);
                tagsRead.Add(tags);
                if (tags is not null)
                {
                    PostUnlessCancelled(() => ApplyTags(entry, tags), token);
                }
            }

            var info = DescribeUniformity(tagsRead);
            PostUnlessCancelled(() => TagsLoaded?.Invoke(this, info), token);
        });
    }

    private sealed record FileTags(string? Title, string? Artist, string? Album, TimeSpan Duration);

    private static FileTags? ReadTags(string path)
    {
        try
        {
            using var decoder = new FFmpegAudioDecoder(path);
            return new FileTags(decoder.Title, decoder.Artist, decoder.Album, decoder.Duration);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[Playlist] tags not read for '{path}': {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static void ApplyTags(PlaylistEntry entry, FileTags tags)
    {
        entry.SetTagInfo(tags.Title ?? entry.Title, tags.Artist, tags.Album, null, tags.Duration);
        if (!string.IsNullOrEmpty(tags.Title))
        {
            entry.DisplayName = tags.Title;
        }
    }

    private static TagsLoadedInfo DescribeUniformity(List<FileTags?> tagsRead)
    {
        string? artist = tagsRead.FirstOrDefault()?.Artist;
        string? album = tagsRead.FirstOrDefault()?.Album;
        bool uniform = !string.IsNullOrEmpty(artist)
            && !string.IsNullOrEmpty(album)
            && tagsRead.All(t => t is not null
                && string.Equals(t.Artist, artist, StringComparison.Ordinal)
                && string.Equals(t.Album, album, StringComparison.Ordinal));
        return uniform ? new TagsLoadedInfo(true, artist, album) : new TagsLoadedInfo(false, null, null);
    }

    private void PostUnlessCancelled(Action action, CancellationToken token)
    {
        void Run()
        {
            if (!token.IsCancellationRequested)
            {
                action();
            }
        }

        if (_context is null)
        {
            Run();
        }
        else
        {
            _context.Post(_ => Run(), null);
        }
    }
}
