/*
 * Round-trips AppSettings through Save and Load, checks that an unreadable settings file falls
 * back to defaults, and checks that CliOptions.Parse fills its static properties and logs bad
 * options to AsioDiagnosticLog instead of throwing. The settings test writes the real
 * settings.json under AppSettings.AppDataDirectory. CliOptions keeps its results in static
 * properties, so each Parse call is checked right after it runs.
 */
using MpcNe.Configuration;
using MpcNe.Playback;
using MpcNe.Playback.Output;

namespace MpcNe.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBackTheSameIncludingClearedGestures()
    {
        var settings = new AppSettings
        {
            Theme = ThemeKind.Dark,
            AsioPlaybackMode = AsioPlaybackMode.Resample,
            AsioResampleOutputSampleRate = 96000,
            MusicFolderPath = "/music",
            Output = new SavedOutputSelection(OutputKind.WasapiExclusive, null),
            PlaylistRepeatMode = PlaylistRepeatMode.One,
            Volume = 0.25,
        };
        // A null binding stands for a cleared Stop gesture; the TryGetValue check after Load
        // requires it to come back as a present key holding null, not as a missing key.
        settings.KeyBindings[PlaybackAction.Stop] = null;
        settings.GlobalHotkeys[PlaybackAction.MuteToggle] = "Ctrl+Alt+M";
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(ThemeKind.Dark, loaded.Theme);
        Assert.Equal(AsioPlaybackMode.Resample, loaded.AsioPlaybackMode);
        Assert.Equal(96000, loaded.AsioResampleOutputSampleRate);
        Assert.Equal("/music", loaded.MusicFolderPath);
        Assert.Equal(new SavedOutputSelection(OutputKind.WasapiExclusive, null), loaded.Output);
        Assert.Equal(PlaylistRepeatMode.One, loaded.PlaylistRepeatMode);
        Assert.Equal(0.25, loaded.Volume);
        Assert.True(loaded.KeyBindings.TryGetValue(PlaybackAction.Stop, out var stop));
        Assert.Null(stop);
        Assert.Equal("Ctrl+Alt+M", loaded.GlobalHotkeys[PlaybackAction.MuteToggle]);
        // Goes through each PlaybackAction value, so adding an action without a default binding
        // fails here.
        Assert.All(Enum.GetValues<PlaybackAction>(), a => Assert.True(AppSettings.DefaultKeyBindings.ContainsKey(a)));

        // Overwriting settings.json with invalid JSON makes Load fall back instead of throwing:
        // Theme returns to System, and Stop gets its default binding again rather than the cleared
        // null saved above.
        File.WriteAllText(Path.Combine(AppSettings.AppDataDirectory, "settings.json"), "{ not json");
        var fallback = AppSettings.Load();
        Assert.Equal(ThemeKind.System, fallback.Theme);
        Assert.Equal(AppSettings.DefaultKeyBindings[PlaybackAction.Stop], fallback.KeyBindings[PlaybackAction.Stop]);
    }

    [Fact]
    public void CommandLineOptionsLandInTheirProperties()
    {
        // The first bare path becomes InputPath, and the trailing "second" does not replace it.
        CliOptions.Parse(["--output", "wasapi-exclusive", "--asio-driver", "Focus", "--wasapi-device", "Speakers",
            "--sequence-folder", "/seq", "--sequence", "/media/song.flac", "second"]);

        Assert.Equal(OutputKind.WasapiExclusive, CliOptions.OutputOverride);
        Assert.Equal("Focus", CliOptions.AsioDriverSubstring);
        Assert.Equal("Speakers", CliOptions.WasapiDeviceSubstring);
        Assert.Equal("/seq", CliOptions.PlaybackFolderPath);
        Assert.True(CliOptions.SequenceRun);
        Assert.Equal("/media/song.flac", CliOptions.InputPath);
        Assert.Null(CliOptions.ProbeVideoPath);

        // CliOptions is static, so this second Parse must reset what the first one set: InputPath
        // goes back to null and SequenceRun to false.
        CliOptions.Parse(["--probe-video", "/v.mp4"]);
        Assert.Equal("/v.mp4", CliOptions.ProbeVideoPath);
        Assert.Null(CliOptions.InputPath);
        Assert.False(CliOptions.SequenceRun);
    }

    [Fact]
    public void MalformedOptionsAreLoggedNotThrown()
    {
        // --asio-driver is the last argument and so has no value; neither it nor the unknown
        // output name sets a property, and both messages land in the diagnostic log file.
        CliOptions.Parse(["--output", "speakers", "--asio-driver"]);

        Assert.Null(CliOptions.OutputOverride);
        Assert.Null(CliOptions.AsioDriverSubstring);
        var log = File.ReadAllText(AsioDiagnosticLog.FilePath);
        Assert.Contains("--output takes asio, wasapi-shared or wasapi-exclusive, not 'speakers'", log);
        Assert.Contains("option --asio-driver needs a value", log);
    }
}
