/*
 * The sequence test (--sequence): plays one setup file through each audio output in turn and
 * writes the outcome of every step to the diagnostic log. For each output it runs the item's
 * switch (which replaces the window's MediaPlayer), checks that the output's menu item is now the
 * checked one, opens the setup file on the window's current player, lets it play for a few seconds
 * and then judges the run: no player error, the window plays the setup file, the position
 * advanced by at least half the time waited (or the file ended), and an exclusive output did not
 * fall back to shared mode. Playback is stopped before the next output. A failed step is logged
 * and the run goes on with the next output.
 */
using System.Diagnostics;
using System.Windows.Controls;
using MpcNe.Playback.Output;
using MpcNe.Playlist;

namespace MpcNe.Playback;

public sealed class SequenceTestRunner
{
    /// <summary>One output to test: its label in the log, its number in the run, its Output menu item and the switch to it.</summary>
    public sealed record TestItem(string Label, int Number, MenuItem Item, Func<Task> Switch);

    private static readonly TimeSpan s_playDuration = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan s_pollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>The least share of the waited time the position must advance for playback to count.</summary>
    private const double MinProgressRatio = 0.5;

    private readonly MediaPlayer _initialPlayer;
    private readonly MainWindow _window;
    private readonly Func<string?> _getEffectiveLocalPlaybackPath;
    private readonly IReadOnlyList<TestItem> _items;
    private readonly PlaylistEntry _setupEntry;
    private readonly bool _closeWindowWhenDone;

    /// <param name="player">The window's player when the run starts; it is stopped first so the first switch does not resume it.</param>
    /// <param name="getEffectiveLocalPlaybackPath">The local file the window plays now (null: none).</param>
    /// <param name="closeWindowWhenDone">Close the window when the run is over.</param>
    public SequenceTestRunner(
        MediaPlayer player,
        MainWindow window,
        Func<string?> getEffectiveLocalPlaybackPath,
        IReadOnlyList<TestItem> items,
        PlaylistEntry setupEntry,
        bool closeWindowWhenDone)
    {
        _initialPlayer = player;
        _window = window;
        _getEffectiveLocalPlaybackPath = getEffectiveLocalPlaybackPath;
        _items = items;
        _setupEntry = setupEntry;
        _closeWindowWhenDone = closeWindowWhenDone;
    }

    public async Task RunAsync()
    {
        var setupPath = _setupEntry.FilePath;
        AsioDiagnosticLog.Line($"[sequence] start: {_items.Count} output(s), setup='{setupPath}'");
        StopIfActive(_initialPlayer);

        int passed = 0;
        foreach (var item in _items)
        {
            if (await RunItemAsync(item, setupPath))
            {
                passed++;
            }
        }

        AsioDiagnosticLog.Line($"[sequence] done: {passed}/{_items.Count} output(s) passed, setup='{setupPath}'");
        if (_closeWindowWhenDone)
        {
            _window.Close();
        }
    }

    private async Task<bool> RunItemAsync(TestItem item, string setupPath)
    {
        AsioDiagnosticLog.Header($"Sequence #{item.Number}: {item.Label}");
        try
        {
            await item.Switch();
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[sequence] #{item.Number} FAIL: output switch threw {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        if (!item.Item.IsChecked)
        {
            AsioDiagnosticLog.Line($"[sequence] #{item.Number} FAIL: output '{item.Label}' is not the active output after the switch");
            return false;
        }

        // The switch replaced the player: everything below acts on the one the window holds now.
        var player = _window.CurrentPlayer;
        Exception? error = null;
        bool ended = false;
        EventHandler<Exception> onError = (_, ex) => error ??= ex;
        EventHandler onEnded = (_, _) => ended = true;
        player.ErrorOccurred += onError;
        player.MediaEnded += onEnded;
        try
        {
            await player.OpenAsync(setupPath);
            player.Play();
            var startPosition = player.Position;
            var waited = Stopwatch.StartNew();
            while (waited.Elapsed < s_playDuration && error is null && !ended)
            {
                await Task.Delay(s_pollInterval);
            }
            waited.Stop();

            var advanced = player.Position - startPosition;
            var playingPath = _getEffectiveLocalPlaybackPath();
            bool playsSetupFile = string.Equals(playingPath, setupPath, StringComparison.OrdinalIgnoreCase);
            bool progressed = ended || advanced.TotalSeconds >= waited.Elapsed.TotalSeconds * MinProgressRatio;
            bool fellBack = player.Sink is WasapiExclusiveAudioSink { FellBackToShared: true };
            bool ok = error is null && playsSetupFile && progressed && !fellBack;
            AsioDiagnosticLog.Line(
                $"[sequence] #{item.Number} {(ok ? "PASS" : "FAIL")}: '{item.Label}' state={player.State} "
                + (fellBack ? "fell back to WASAPI shared " : string.Empty)
                + $"advanced={advanced.TotalSeconds:F2}s in {waited.Elapsed.TotalSeconds:F2}s ended={ended} "
                + $"format={player.Sink.CurrentFormat?.ToString() ?? "-"} playing='{playingPath ?? "<none>"}'"
                + (error is null ? string.Empty : $" error={error.GetType().Name}: {error.Message}"));
            return ok;
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[sequence] #{item.Number} FAIL: open/play of '{setupPath}' threw {ex.GetType().Name}: {ex.Message}");
            return false;
        }
        finally
        {
            player.ErrorOccurred -= onError;
            player.MediaEnded -= onEnded;
            if (ReferenceEquals(player, _window.CurrentPlayer))
            {
                StopIfActive(player);
            }
        }
    }

    private static void StopIfActive(MediaPlayer player)
    {
        if (player.State is PlaybackState.Playing or PlaybackState.Paused)
        {
            player.Stop();
        }
    }
}
