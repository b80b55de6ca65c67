/*
 * The user's settings, kept as one JSON file in the user data folder. Load gives the defaults when
 * the file is missing or cannot be read; Save writes the whole object back. Key bindings map each
 * action to a gesture such as "Ctrl+Right"; a null gesture is an action the user cleared, and it
 * stays null across a save and a reload.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MpcNe.Playback;
using MpcNe.Playback.Output;
using MpcNe.Playlist;

namespace MpcNe.Configuration;

/// <summary>The output saved between runs: which API, and the device within it (null = default device).</summary>
public sealed record SavedOutputSelection(OutputKind Kind, string? Id);

public sealed class AppSettings
{
    private const string FileName = "settings.json";

    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The user data folder: settings, saved playlists and the diagnostic log.</summary>
    public static string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MpcNe");

    private static string FilePath => Path.Combine(AppDataDirectory, FileName);

    /// <summary>The key of every action, as the key binding window's Default button restores it.</summary>
    public static IReadOnlyDictionary<PlaybackAction, string?> DefaultKeyBindings { get; } =
        new Dictionary<PlaybackAction, string?>
        {
            [PlaybackAction.PlayPause] = "Space",
            [PlaybackAction.Stop] = "S",
            [PlaybackAction.SeekBack10s] = "Left",
            [PlaybackAction.SeekForward10s] = "Right",
            [PlaybackAction.SeekBack1s] = "Shift+Left",
            [PlaybackAction.SeekForward1s] = "Shift+Right",
            [PlaybackAction.VolumeUp] = "Up",
            [PlaybackAction.VolumeDown] = "Down",
            [PlaybackAction.MuteToggle] = "M",
            [PlaybackAction.FullScreenToggle] = "F",
            [PlaybackAction.SeekToStart] = "Home",
            [PlaybackAction.NextTrack] = "N",
            [PlaybackAction.PreviousTrack] = "P",
            [PlaybackAction.ChapterNext] = "Ctrl+Right",
            [PlaybackAction.ChapterPrev] = "Ctrl+Left",
            [PlaybackAction.Close] = "Ctrl+W",
        };

    /// <summary>System-wide hotkeys; an action without an entry has none by default.</summary>
    public static IReadOnlyDictionary<PlaybackAction, string?> DefaultGlobalHotkeys { get; } =
        new Dictionary<PlaybackAction, string?>
        {
            [PlaybackAction.PlayPause] = "MediaPlayPause",
            [PlaybackAction.Stop] = "MediaStop",
            [PlaybackAction.NextTrack] = "MediaNextTrack",
            [PlaybackAction.PreviousTrack] = "MediaPreviousTrack",
        };

    public ThemeKind Theme { get; set; }
    public YtdlpUpdateChannel YtdlpUpdateChannel { get; set; }
    public AsioPlaybackMode AsioPlaybackMode { get; set; }
    public int AsioResampleOutputSampleRate { get; set; } = 48000;
    public int AsioPostResetDacMarginMs { get; set; } = 1200;
    public string? MusicFolderPath { get; set; }
    public string? VideoFolderPath { get; set; }
    public Dictionary<PlaybackAction, string?> KeyBindings { get; set; } = new(DefaultKeyBindings);
    public Dictionary<PlaybackAction, string?> GlobalHotkeys { get; set; } = new(DefaultGlobalHotkeys);
    public bool AlwaysOnTop { get; set; }
    public InitialDisplay InitialDisplay { get; set; }
    public SavedOutputSelection? Output { get; set; }
    public PlaylistKind PlaylistKindSelection { get; set; }
    public PlaylistPaneSide PlaylistPaneSide { get; set; } = PlaylistPaneSide.Right;
    public bool PlaylistPaneVisible { get; set; }
    public double PlaylistPaneWidth { get; set; } = 320;
    public PlaylistRepeatMode PlaylistRepeatMode { get; set; }
    public double Volume { get; set; } = 0.8;

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), s_jsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            AsioDiagnosticLog.Line($"[Settings] load failed, using defaults: {ex.GetType().Name}: {ex.Message}");
        }

        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(AppDataDirectory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, s_jsonOptions));
    }
}
