/*
 * One entry of the playlist: a local file or an http(s) URL, the name the pane shows, whether it
 * is the entry being played, and the tags read from the file (or the title a site gave a URL).
 * Music entries show their tag title once it is known; video entries and URLs keep the name they
 * were given (the file name, the list's title or the URL itself) until the caller sets another.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MpcNe.Playlist;

public sealed class PlaylistEntry : INotifyPropertyChanged
{
    private string _displayName;
    private bool _isCurrent;

    private PlaylistEntry(string filePath, PlaylistKind kind, string? title)
    {
        FilePath = filePath;
        Kind = kind;
        Title = string.IsNullOrEmpty(title) ? null : title;
        _displayName = Title ?? (IsUrl(filePath) ? filePath : Path.GetFileName(filePath));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The local path or the URL that is played.</summary>
    public string FilePath { get; }

    /// <summary>Video (video files and URLs) or Music.</summary>
    public PlaylistKind Kind { get; }

    /// <summary>The title from the tags, the playlist file or the site; null while unknown.</summary>
    public string? Title { get; private set; }

    public string? Artist { get; private set; }

    public string? Album { get; private set; }

    /// <summary>Zero when unknown.</summary>
    public TimeSpan Duration { get; private set; }

    /// <summary>The text the playlist pane shows.</summary>
    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    /// <summary>True for the entry being played (the pane marks it).</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        internal set => SetField(ref _isCurrent, value);
    }

    public static bool IsUrl(string path) =>
        path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    public static PlaylistEntry FromVideo(string path) => new(path, PlaylistKind.Video, null);

    public static PlaylistEntry FromAudio(string path) => new(path, PlaylistKind.Music, null);

    /// <summary>An entry of the kind its path calls for, named by the item's title when it has one.</summary>
    internal static PlaylistEntry FromItem(PlaylistItem item) =>
        new(item.Path, PlaylistKindClassifier.IsVideoFile(item.Path) ? PlaylistKind.Video : PlaylistKind.Music, item.Title);

    /// <summary>
    /// Stores what the tags (or the site) tell of the entry; null values are unknown. DisplayName is
    /// left as it is. The track number is not shown anywhere, so it is not kept.
    /// </summary>
    public void SetTagInfo(string? title, string? artist, string? album, int? trackNumber, TimeSpan duration)
    {
        Title = string.IsNullOrEmpty(title) ? null : title;
        Artist = string.IsNullOrEmpty(artist) ? null : artist;
        Album = string.IsNullOrEmpty(album) ? null : album;
        Duration = duration;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
