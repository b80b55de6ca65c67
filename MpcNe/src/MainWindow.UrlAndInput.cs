/*
 * Opens web URLs through the yt-dlp resolver with retries on HTTP 403, and turns keyboard, mouse
 * and volume input into playback actions. PlayUrlAsync resolves a URL and hands the stream pair to
 * OpenPairWithRetryAsync. That method reopens on a 403 in one of two ways: it polls while the
 * video's publish time is still inside the availability wait, or it re-resolves up to a retry
 * limit. After opening, PlayUrlAsync either plays or, if the playlist's current entry changed in
 * the meantime, loops on the newer entry. Keys pass through OnWindowPreviewKeyDown to the
 * key-binding resolver and then to DispatchPlayPauseAsync or DispatchAction. All volume paths meet
 * in ApplyVolume, whose _isUpdatingVolumeFromCode flag keeps the slider handler from reacting to
 * changes made in code.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MpcNe.Configuration;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Playlist;

namespace MpcNe;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the pair that finally opened, which differs from initialPair once a re-resolve has
    /// happened. A 403 inside the availability wait reopens the same pair after
    /// AvailabilityPollInterval without using a retry. Any other 403 re-resolves and reopens while
    /// retryCount is below MaxRetryCount. Every other exception, and a 403 past both limits, leaves
    /// the method to the caller.
    /// </summary>
    private async Task<YtdlpStreamPair> OpenPairWithRetryAsync(string url, YtdlpStreamPair initialPair, Action<YtdlpStreamPair>? beforeOpen, System.Threading.CancellationToken ct)
    {
        // The generation is read when AwaitAbortable is called, before the wait starts. If the
        // token is cancelled during the wait, or another open bumps OpenGeneration, the loop
        // throws OperationCanceledException instead of reopening over the newer media.
        async Task AwaitAbortable(Func<Task> wait, long generation)
        {
            await wait();
            ct.ThrowIfCancellationRequested();
            if (_player.OpenGeneration != generation)
            {
                throw new OperationCanceledException();
            }
        }

        var pair = initialPair;
        int retryCount = 0;
        // Starts true so beforeOpen sees the initial pair. It is set again only after a
        // re-resolve, so the polling path never calls beforeOpen twice for the same pair.
        bool pairChanged = true;

        while (true)
        {
            if (pairChanged)
            {
                beforeOpen?.Invoke(pair);
            }
            pairChanged = false;

            // Checked on every pass because time moves on. Once the wait window has passed,
            // polling stops and only the counted retry path remains.
            bool withinAvailabilityWait = UrlPlaybackRetryPolicy.IsWithinAvailabilityWait(pair.VideoPublishedAt);
            // True only when the audio URL exists and differs from the video URL. Only then is a
            // video-open retry predicate handed to OpenAsync, and only while a retry is still
            // allowed.
            bool separateVideoUrl =
                pair.AudioUrl != null &&
                !string.Equals(pair.AudioUrl, pair.VideoUrl, StringComparison.Ordinal);
            Func<Exception, bool>? shouldRetryVideoOpen =
                separateVideoUrl && (withinAvailabilityWait || retryCount < UrlPlaybackRetryPolicy.MaxRetryCount)
                    ? UrlPlaybackRetryPolicy.IsHttp403
                    : null;

            int afterCatch = 0;
            try
            {
                // A pair without a separate audio URL uses the video URL for both streams. The
                // second predicate applies the same rule: a 403 that is still inside the wait
                // window or under the retry limit.
                await _player.OpenAsync(
                    pair.VideoUrl,
                    pair.AudioUrl ?? pair.VideoUrl,
                    pair.Title,
                    pair.Extractor,
                    url,
                    shouldRetryVideoOpen,
                    ex => UrlPlaybackRetryPolicy.IsHttp403(ex) && (withinAvailabilityWait || retryCount < UrlPlaybackRetryPolicy.MaxRetryCount),
                    default);
                // A split pair that opened without video counts as success and plays audio only;
                // the retry count is just logged.
                if (separateVideoUrl && !_player.HasVideo)
                {
                    AsioDiagnosticLog.Line($"[DiagOpenUrl-Retry] video could not be opened (retries used {retryCount}/{UrlPlaybackRetryPolicy.MaxRetryCount}), " +
                                           $"playing audio only for '{url}'");
                }
                else if (retryCount > 0)
                {
                    AsioDiagnosticLog.Line($"[DiagOpenUrl-Retry] 403 recovered after {retryCount} retries for '{url}'");
                }
                return pair;
            }
            catch (Exception ex) when (UrlPlaybackRetryPolicy.IsHttp403(ex) && withinAvailabilityWait)
            {
                // A 403 inside the availability wait takes this filter first, even when retries
                // remain, so waiting for publication never uses up the retry budget.
                afterCatch = 1;
            }
            catch (Exception ex) when (UrlPlaybackRetryPolicy.IsHttp403(ex) && retryCount < UrlPlaybackRetryPolicy.MaxRetryCount)
            {
                // Reached only for a 403 outside the wait window while retries remain. Exceptions
                // matching neither filter propagate out of the loop.
                afterCatch = 2;
            }

            if (afterCatch == 1)
            {
                // Used only for the log. For example, a publish time 90 s away logs
                // remaining=90000ms.
                var remaining = pair.VideoPublishedAt!.Value - DateTimeOffset.UtcNow;
                double remainingMs = remaining.TotalMilliseconds;
                AsioDiagnosticLog.Line($"[DiagOpenUrl-Wait] 403 before available_at (remaining={remainingMs:F0}ms), " +
                                       $"reopening the same URL in {UrlPlaybackRetryPolicy.AvailabilityPollInterval.TotalMilliseconds:F0}ms for '{url}'");
                // Reopens the same pair after the poll interval. Neither pairChanged nor
                // retryCount changes, so this path repeats for as long as IsWithinAvailabilityWait
                // stays true.
                await AwaitAbortable(() => Task.Delay(UrlPlaybackRetryPolicy.AvailabilityPollInterval, ct),
                                     _player.OpenGeneration);
            }
            else if (afterCatch == 2)
            {
                // Counted before the wait. With a limit of N, N re-resolves are tried; the open
                // after the last one has retryCount equal to N, so its 403 fails both filters and
                // is rethrown.
                retryCount++;
                pairChanged = true;
                AsioDiagnosticLog.Line($"[DiagOpenUrl-Retry] 403 detected on attempt {retryCount}/{UrlPlaybackRetryPolicy.MaxRetryCount}, " +
                                       $"retrying resolve+Open for '{url}'");
                await AwaitAbortable(async () =>
                                     {
                                         await Task.Delay(UrlPlaybackRetryPolicy.RetryWaitTime, ct);
                                         // Assigning pair inside the lambda updates the loop's
                                         // captured variable, so the next pass opens the freshly
                                         // resolved URLs and pairChanged makes beforeOpen see
                                         // them.
                                         pair = await YtdlpResolver.ResolveStreamUrlsAsync(url, ct);
                                     },
                                     _player.OpenGeneration);
            }
        }
    }

    /// <summary>
    /// Resolves and opens the URL again on the current sink, without PlayUrlAsync's in-flight guard
    /// or playlist handling. Resolve errors show a dialog and return. Open errors go to
    /// HandleOutputFailureAndFallbackAsync with the given output item, which may be null, and
    /// autoPlayOnSuccess is passed on there too.
    /// </summary>
    private async Task ReopenUrlOnCurrentSinkAsync(string url, MenuItem? currentOutputItem, bool autoPlayOnSuccess)
    {
        // Nothing in this method cancels the source; its token is shared by the resolver and the
        // retry delays.
        using var cts = new System.Threading.CancellationTokenSource();
        YtdlpStreamPair pair;
        try
        {
            pair = await YtdlpResolver.ResolveStreamUrlsAsync(url, cts.Token);
        }
        catch (FileNotFoundException)
        {
            // A FileNotFoundException from the resolver gets its own warning text, separate from
            // the generic resolve-failure error below.
            System.Windows.MessageBox.Show(this, Localization.LocalizationService.L("Error_YtdlpNotFound"),
                Localization.LocalizationService.L("Error_OpenUrlTitle"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[DiagOpenUrl] yt-dlp resolve failed during reopen for {url}: {ex.Message}");
            System.Windows.MessageBox.Show(this, Localization.LocalizationService.L("Error_UrlResolveFailed") + " " + ex.Message,
                Localization.LocalizationService.L("Error_OpenUrlTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        try
        {
            await OpenPairWithRetryAsync(url, pair, null, cts.Token);
            if (autoPlayOnSuccess)
                _player.Play();
        }
        catch (Exception ex)
        {
            await HandleOutputFailureAndFallbackAsync(currentOutputItem, ex, pair.VideoUrl, autoPlayOnSuccess, pair.AudioUrl ?? pair.VideoUrl, url);
        }
    }

    /// <summary>
    /// Plays a URL, optionally for a playlist entry whose title is filled in from the resolved
    /// metadata. The loop re-resolves whenever the playlist's current entry changed while this one
    /// was opening. If that newer entry is a local file, it is played through PlayEntryAsync once
    /// the in-flight flag is cleared.
    /// </summary>
    private async Task PlayUrlAsync(string url, PlaylistEntry? entryToUpdateTitle = null)
    {
        // A call made while another open runs is dropped, not queued. The coalescing check after
        // the open is what picks up an entry selected in the meantime.
        if (_urlOpenInFlight)
        {
            return;
        }
        _urlOpenInFlight = true;
        // Played only after the finally block has cleared _urlOpenInFlight.
        PlaylistEntry? localFollowUp = null;
        try
        {
            while (true)
            {
                // Each pass gets its own source, disposed at the end of that pass, including when
                // the loop continues.
                using var cts = new System.Threading.CancellationTokenSource();
                YtdlpStreamPair pair;
                try
                {
                    pair = await YtdlpResolver.ResolveStreamUrlsAsync(url, cts.Token);
                }
                catch (FileNotFoundException)
                {
                    System.Windows.MessageBox.Show(this, Localization.LocalizationService.L("Error_YtdlpNotFound"),
                        Localization.LocalizationService.L("Error_OpenUrlTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                catch (Exception ex)
                {
                    AsioDiagnosticLog.Line($"[DiagOpenUrl] yt-dlp resolve failed for {url}: {ex.Message}");
                    // Only playlist-driven opens can auto-skip to the next entry. A URL opened
                    // without an entry always shows the error dialog.
                    if (entryToUpdateTitle != null && TryScheduleUrlResolveFailureSkip(entryToUpdateTitle))
                    {
                        return;
                    }
                    System.Windows.MessageBox.Show(this, Localization.LocalizationService.L("Error_UrlResolveFailed") + " " + ex.Message,
                        Localization.LocalizationService.L("Error_OpenUrlTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // A successful resolve ends the run of consecutive resolve failures that
                // TryScheduleUrlResolveFailureSkip counts.
                ResetUrlAutoSkipStreak();
                try
                {
                    // The callback copies a non-empty resolved title into the entry and runs again
                    // after each re-resolve. The saved playlist is rewritten only when the title
                    // actually changed, so re-opening with the same title writes nothing.
                    await OpenPairWithRetryAsync(url, pair, p =>
                    {
                        if (entryToUpdateTitle != null && !string.IsNullOrEmpty(p.Title))
                        {
                            var previousTitle = entryToUpdateTitle.Title;
                            entryToUpdateTitle.DisplayName = p.Title;
                            entryToUpdateTitle.SetTagInfo(p.Title, null, null, null, TimeSpan.Zero);
                            if (!string.Equals(previousTitle, p.Title, StringComparison.Ordinal))
                            {
                                AutoSaveResolvedUrlTitle();
                            }
                        }
                    }, cts.Token);
                }
                catch (Exception ex)
                {
                    // Read once into a local so the check and the call use the same item.
                    var currentItem = _currentOutputItem;
                    if (currentItem != null)
                    {
                        // If the fallback reports success, the display is set up as for a normal
                        // open. A false result, or having no current output item, ends the call
                        // without playing.
                        if (await HandleOutputFailureAndFallbackAsync(currentItem, ex, pair.VideoUrl, autoPlayOnSuccess: true, audioPath: pair.AudioUrl ?? pair.VideoUrl, originUrl: url))
                        {
                            if (entryToUpdateTitle == null)
                                _playlistViewModel.ClearCurrentMarker();
                            ApplyInitialDisplay();
                            return;
                        }
                    }
                    else
                    {
                        AsioDiagnosticLog.Line($"[DiagOpenUrl] OpenAsync failed for resolved video={pair.VideoUrl} audio={pair.AudioUrl ?? pair.VideoUrl}: {ex}");
                        System.Windows.MessageBox.Show(this, Localization.LocalizationService.L("Error_OpenFailed"),
                            Localization.LocalizationService.L("Error_OutputTitle"),
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    return;
                }
                // Coalesces a burst of selections. Say entries A and then B are picked quickly:
                // B's call is dropped by the in-flight check, and when A finishes opening
                // CurrentEntry is B. The loop then skips Play for A and resolves B instead.
                if (entryToUpdateTitle != null)
                {
                    var latestEntry = _playlistViewModel.CurrentEntry;
                    if (latestEntry != null && !ReferenceEquals(latestEntry, entryToUpdateTitle))
                    {
                        // This loop can open only URLs, so a local entry is handed to
                        // PlayEntryAsync after the loop.
                        if (!PlaylistEntry.IsUrl(latestEntry.FilePath))
                        {
                            AsioDiagnosticLog.Line($"[DiagOpenUrl] burst-coalesce: latest entry is a local file, delegating to local play path: '{latestEntry.FilePath}'");
                            localFollowUp = latestEntry;
                            break;
                        }
                        AsioDiagnosticLog.Line($"[DiagOpenUrl] burst-coalesce: latest entry differs from opened, skipping Play and re-resolving '{latestEntry.FilePath}'");
                        url = latestEntry.FilePath;
                        entryToUpdateTitle = latestEntry;
                        continue;
                    }
                }
                // A URL opened outside the playlist clears the playlist's current marker; one
                // opened from an entry keeps it.
                if (entryToUpdateTitle == null)
                    _playlistViewModel.ClearCurrentMarker();
                ApplyInitialDisplay();
                _player.Play();
                break;
            }
        }
        finally
        {
            _urlOpenInFlight = false;
        }
        if (localFollowUp != null)
        {
            await PlayEntryAsync(localFollowUp);
        }
    }

    /// <summary>
    /// Returns true when an advance to the next entry has been queued, and false when the caller
    /// should show the error. Repeat-one never skips. Example with a limit of 3: failures 1 to 3
    /// skip, the 4th resets the count to 0 and shows the dialog, and the next failure starts again
    /// at 1.
    /// </summary>
    private bool TryScheduleUrlResolveFailureSkip(PlaylistEntry failedEntry)
    {
        if (_settings.PlaylistRepeatMode == PlaylistRepeatMode.One)
        {
            return false;
        }
        _consecutiveUrlResolveFailures++;
        if (_consecutiveUrlResolveFailures > UrlPlaybackRetryPolicy.MaxConsecutiveResolveFailureSkips)
        {
            AsioDiagnosticLog.Line($"[DiagOpenUrl] auto-skip limit reached ({UrlPlaybackRetryPolicy.MaxConsecutiveResolveFailureSkips}), stopping");
            _consecutiveUrlResolveFailures = 0;
            return false;
        }
        AsioDiagnosticLog.Line($"[DiagOpenUrl] auto-skip {_consecutiveUrlResolveFailures}/{UrlPlaybackRetryPolicy.MaxConsecutiveResolveFailureSkips}: '{failedEntry.FilePath}'");
        // Queued on the dispatcher, so the advance runs only after this call has returned and
        // PlayUrlAsync's finally block has cleared _urlOpenInFlight.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Advances only if the failed entry is still current, so a selection the user made in
            // between is left alone.
            if (ReferenceEquals(_playlistViewModel.CurrentEntry, failedEntry))
            {
                AdvanceToNextByRepeatMode();
            }
        }));
        return true;
    }

    private void ResetUrlAutoSkipStreak() => _consecutiveUrlResolveFailures = 0;

    /// <summary>
    /// Writes the whole entry list back to the associated saved playlist so resolved titles
    /// persist. It does nothing when no saved playlist is selected, and a failed save is only
    /// logged.
    /// </summary>
    private void AutoSaveResolvedUrlTitle()
    {
        var name = _selectedSavedPlaylistName;
        if (name == null)
        {
            return;
        }
        if (!ActivePlaylistStore.Save(name, _playlistViewModel.Entries))
        {
            AsioDiagnosticLog.Line($"[DiagOpenUrl] auto-save resolved title to '{name}' failed");
        }
    }

    private static string? TryGetClipboardUrl()
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText())
                return null;
            var text = System.Windows.Clipboard.GetText().Trim();
            if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
        }
        catch
        {
        }
        return null;
    }

    private async void OnPlayPauseClick(object sender, RoutedEventArgs e)
    {
        await DispatchPlayPauseAsync();
    }

    private async Task PlayOrReopenAsync()
    {
        // The pattern "Paused or Ended" binds before &&. A reopen therefore happens only for a
        // paused or ended player whose sink needs reinitialising for the current settings; every
        // other case, Ready and Stopped included, just calls Play.
        if (_player.State is PlaybackState.Paused or PlaybackState.Ended && _player.Sink.RequiresReinitForCurrentSettings)
            await ReopenCurrentForSettingsAsync(true);
        else
            _player.Play();
    }
    public void ReloadKeyBindings()
    {
        // Rebuilt from the settings so edited bindings apply. The Close menu item's gesture text
        // is refreshed to match and is blank when Close is unbound.
        _keyBindings = new KeyBindingResolver(_settings.KeyBindings);
        FileCloseMenuItem.InputGestureText = _keyBindings.GetGesture(PlaybackAction.Close) ?? string.Empty;
    }

    /// <summary>
    /// Queued at Input priority so it runs after the activation's own focus handling. It acts only
    /// when the window is active and no element has keyboard focus, then logs what ends up focused.
    /// </summary>
    private void OnActivatedRecoverLostKeyboardFocus(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsActive || Keyboard.FocusedElement != null)
            {
                return;
            }
            Keyboard.Focus(null);
            AsioDiagnosticLog.Line($"[DiagFocusRestore] no keyboard focus after activation -> root (now={Keyboard.FocusedElement?.GetType().Name ?? "null"})");
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Walks upward from the focused element, using the visual parent and falling back to the
    /// logical parent when there is no visual one. It stops at the playlist pane (true) or at the
    /// top of the tree (false).
    /// </summary>
    private bool IsFocusInsidePlaylistPanel()
    {
        if (Keyboard.FocusedElement is not DependencyObject node)
        {
            return false;
        }
        for (var current = node; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current) ?? System.Windows.LogicalTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, PlaylistPaneControl))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// These keys stay with the playlist pane whenever focus is inside it, so they act on the list
    /// instead of running bound actions.
    /// </summary>
    private static bool IsPlaylistPanelNavigationKey(Key key) => key switch
    {
        Key.Enter or Key.End or Key.Home or Key.Up or Key.Down => true,
        _ => false,
    };

    private async void OnWindowPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Text boxes and password boxes keep every key, so typing never fires a shortcut.
        if (Keyboard.FocusedElement is System.Windows.Controls.TextBox or System.Windows.Controls.PasswordBox)
        {
            return;
        }
        if (IsFocusInsidePlaylistPanel() && IsPlaylistPanelNavigationKey(e.Key))
        {
            return;
        }

        var action = _keyBindings.Resolve(e);
        if (action == null)
        {
            return;
        }
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. This value is
        // used only for the log.
        Key keyForDiag = e.Key == Key.System ? e.SystemKey : e.Key;
        var focusSummary = Keyboard.FocusedElement is FrameworkElement fe
            ? $"{fe.GetType().Name}:{(string.IsNullOrEmpty(fe.Name) ? "-" : fe.Name)}"
            : Keyboard.FocusedElement?.GetType().Name ?? "null";
        AsioDiagnosticLog.Line($"[DiagKey] key={keyForDiag} mods={Keyboard.Modifiers} focus={focusSummary} action={action}");
        if (action == PlaybackAction.PlayPause)
        {
            // Set before awaiting: once the first await yields, the routed event has already
            // finished, and setting Handled afterwards would have no effect.
            e.Handled = true;
            await DispatchPlayPauseAsync();
            return;
        }
        // Every resolved action is marked handled, even one the switch ignores, such as Stop while
        // the player is Ready.
        DispatchAction(action.Value);
        e.Handled = true;
    }

    /// <summary>
    /// Playing pauses. Ready, Paused, Stopped and Ended go to PlayOrReopenAsync. Any other state
    /// does nothing.
    /// </summary>
    private async Task DispatchPlayPauseAsync()
    {
        if (_player.State == PlaybackState.Playing)
        {
            _player.Pause();
        }
        else if (_player.State is PlaybackState.Ready or PlaybackState.Paused or PlaybackState.Stopped or PlaybackState.Ended)
        {
            await PlayOrReopenAsync();
        }
    }

    private void DispatchAction(PlaybackAction action)
    {
        switch (action)
        {
            // The when clauses limit Stop to a playing or paused player and SeekToStart to known
            // durations. Otherwise no case matches and the key does nothing.
            case PlaybackAction.Stop when _player.State is PlaybackState.Playing or PlaybackState.Paused:
                StopPlaybackAndShowIdle();
                break;
            case PlaybackAction.SeekBack10s:
                SeekRelative(TimeSpan.FromMilliseconds(-10000));
                break;
            case PlaybackAction.SeekForward10s:
                SeekRelative(TimeSpan.FromMilliseconds(10000));
                break;
            case PlaybackAction.SeekBack1s:
                SeekRelative(TimeSpan.FromMilliseconds(-1000));
                break;
            case PlaybackAction.SeekForward1s:
                SeekRelative(TimeSpan.FromMilliseconds(1000));
                break;
            // Steps are 5% of a 0 to 1 scale; ChangeVolume clamps the result.
            case PlaybackAction.VolumeUp:
                ChangeVolume(0.05);
                break;
            case PlaybackAction.VolumeDown:
                ChangeVolume(-0.05);
                break;
            case PlaybackAction.MuteToggle:
                ToggleMute();
                break;
            case PlaybackAction.FullScreenToggle:
                ToggleFullScreen();
                break;
            case PlaybackAction.SeekToStart when _player.Duration > TimeSpan.Zero:
                SeekTo(TimeSpan.Zero);
                break;
            case PlaybackAction.NextTrack:
                _playlistViewModel.TryAdvanceToNext();
                break;
            case PlaybackAction.PreviousTrack:
                _playlistViewModel.TryAdvanceToPrevious();
                break;
            case PlaybackAction.ChapterNext:
                JumpToChapter(+1);
                break;
            case PlaybackAction.ChapterPrev:
                JumpToChapter(-1);
                break;
            case PlaybackAction.Close:
                CloseCurrentMedia();
                break;
        }
    }

    /// <summary>
    /// Next goes to the following chapter's start and does nothing at the last chapter. Previous
    /// goes to 0 before the first chapter. Within the first 3 s of a chapter it goes to the
    /// previous chapter's start, and otherwise it restarts the current chapter. With chapters at 0,
    /// 60 and 120 s: position 62 s gives 0 s, and position 75 s gives 60 s.
    /// </summary>
    private void JumpToChapter(int direction)
    {
        var chapters = _player.Chapters;
        if (chapters.Count == 0)
        {
            return;
        }
        if (_player.Duration <= TimeSpan.Zero)
        {
            return;
        }
        var pos = _player.Position;
        int currentIndex = GetCurrentChapterIndex(pos);
        TimeSpan? target = null;
        string? boundaryDetail = null;
        if (direction > 0)
        {
            int nextIndex = currentIndex + 1;
            if (nextIndex < chapters.Count)
            {
                target = chapters[nextIndex].Start;
            }
        }
        else
        {
            if (currentIndex < 0)
            {
                target = TimeSpan.Zero;
            }
            else
            {
                var currentStart = chapters[currentIndex].Start;
                var elapsed = pos - currentStart;
                var restartThreshold = TimeSpan.FromSeconds(3);
                // In chapter 0 there is no earlier chapter, so even within 3 s the target is
                // chapter 0's own start.
                target = elapsed < restartThreshold && currentIndex > 0
                    ? chapters[currentIndex - 1].Start
                    : currentStart;
            }
        }
        if (target == null)
        {
            AsioDiagnosticLog.Line($"[DiagChapter] direction={direction:+0;-0} pos={pos.TotalSeconds:F3}s skipped=NoTarget");
            return;
        }
        // The boundary detail only feeds the log; the seek target is already fixed.
        if (currentIndex + 1 < chapters.Count)
        {
            double posMs = pos.TotalMilliseconds;
            double nextMs = chapters[currentIndex + 1].Start.TotalMilliseconds;
            double diffMs = nextMs - posMs;
            var nextButOneStart = currentIndex + 2 < chapters.Count
                ? $"{chapters[currentIndex + 2].Start.TotalMilliseconds:F3}ms"
                : "n/a";
            boundaryDetail =
                $"posMs={posMs:F3} curIdx={currentIndex} nextStart[{currentIndex + 1}]={nextMs:F3}ms diffMs={diffMs:+0.000;-0.000;0.000} next2[{currentIndex + 2}]={nextButOneStart}";
        }
        else
        {
            boundaryDetail = $"posMs={pos.TotalMilliseconds:F3} curIdx={currentIndex} (no next chapter)";
        }
        AsioDiagnosticLog.Line($"[DiagChapter] direction={direction:+0;-0} pos={pos.TotalSeconds:F3}s " +
                               $"target={target.Value.TotalSeconds:F3}s chapters={chapters.Count}");
        AsioDiagnosticLog.Line($"[DiagChapterBoundary] {boundaryDetail}");
        SeekTo(target.Value);
    }

    /// <summary>
    /// Clamped to the range 0 to Duration. From 5 s, a -10 s step seeks to 0. An unknown or zero
    /// duration skips the seek and logs it.
    /// </summary>
    private void SeekRelative(TimeSpan delta)
    {
        if (_player.Duration <= TimeSpan.Zero)
        {
            AsioDiagnosticLog.Line($"[DiagSeekRel] delta={delta.TotalMilliseconds:+0;-0}ms state={_player.State} dur={_player.Duration.TotalSeconds:F3}s skipped=DurationZero");
            return;
        }
        var target = _player.Position + delta;
        if (target < TimeSpan.Zero) target = TimeSpan.Zero;
        if (target > _player.Duration) target = _player.Duration;
        AsioDiagnosticLog.Line($"[DiagSeekRel] delta={delta.TotalMilliseconds:+0;-0}ms state={_player.State} dur={_player.Duration.TotalSeconds:F3}s pos={_player.Position.TotalSeconds:F3}s target={target.TotalSeconds:F3}s");
        SeekTo(target);
    }

    private void SeekTo(TimeSpan target)
    {
        _player.Seek(target);
        UpdateTimeDisplay();
    }

    /// <summary>
    /// A single click is delayed by 250 ms. A second click inside that time toggles full screen and
    /// stops the timer, so the pending play/pause never fires. The timer is created once and
    /// reused, and the -= before += keeps exactly one Tick subscription across repeated clicks.
    /// </summary>
    private void OnVideoAreaMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 避免Child 控件（Slider/Button 等）短暂持有焦点而不释放,导致键盘失效
        Keyboard.Focus(VideoArea);
        if (e.ClickCount >= 2)
        {
            _videoAreaSingleClickTimer?.Stop();
            ToggleFullScreen();
            e.Handled = true;
            return;
        }
        if (_videoAreaSingleClickTimer == null)
        {
            _videoAreaSingleClickTimer = new System.Windows.Threading.DispatcherTimer();
        }
        _videoAreaSingleClickTimer.Stop();
        _videoAreaSingleClickTimer.Interval = TimeSpan.FromMilliseconds(250);
        _videoAreaSingleClickTimer.Tick -= OnVideoAreaSingleClickTimerTick;
        _videoAreaSingleClickTimer.Tick += OnVideoAreaSingleClickTimerTick;
        _videoAreaSingleClickTimer.Start();
        e.Handled = true;
    }

    private async void OnVideoAreaSingleClickTimerTick(object? sender, EventArgs e)
    {
        // Stopped first so one click gives exactly one play/pause.
        _videoAreaSingleClickTimer?.Stop();
        await DispatchPlayPauseAsync();
    }

    private void OnVideoAreaMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        HandleVolumeWheel(e);
    }

    private void HandleVolumeWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        // Only the sign counts: any upward scroll is one +5% step, whatever its size.
        int dir = Math.Sign(e.Delta);
        if (dir == 0)
        {
            return;
        }
        ChangeVolume(dir * 0.05);
        e.Handled = true;
    }

    /// <summary>
    /// Any manual change ends mute and starts from the current player volume. After muting that
    /// volume is 0, so the first step up gives 0.05 rather than the pre-mute level. From 0.98, a
    /// step up clamps to 1.0.
    /// </summary>
    private void ChangeVolume(double delta)
    {
        _isMuted = false;
        double v = Math.Clamp(_player.Volume + delta, 0.0, 1.0);
        ApplyVolume(v, persist: true);
        ShowVolumeOsd(v);
    }

    /// <summary>
    /// Neither mute nor unmute persists, so the saved volume stays at the pre-mute level. Unmuting
    /// restores _preMuteVolume.
    /// </summary>
    private void ToggleMute()
    {
        if (_isMuted)
        {
            _isMuted = false;
            ApplyVolume(_preMuteVolume, persist: false);
        }
        else
        {
            _preMuteVolume = _player.Volume;
            _isMuted = true;
            ApplyVolume(0.0, persist: false);
        }
        ShowVolumeOsd(_player.Volume);
    }

    private void ApplyVolume(double v, bool persist)
    {
        _player.Volume = v;
        // Raised around the slider update so OnVolumeSliderValueChanged ignores the change it
        // triggers instead of applying and saving it again.
        _isUpdatingVolumeFromCode = true;
        VolumeSlider.Value = v;
        _isUpdatingVolumeFromCode = false;
        UpdateVolumeButtonIcon();
        if (persist)
        {
            _settings.Volume = v;
            _settings.Save();
        }
    }

    private void UpdateVolumeButtonIcon()
    {
        var resourceKey = _isMuted ? "Icon_VolumeMute" : "Icon_Volume";
        // The resource must be a string. If it is missing or of another type, the button keeps its
        // previous content.
        if (TryFindResource(resourceKey) is string path)
        {
            VolumeButton.Content = path;
        }
    }

    private void OnVolumeSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isUpdatingVolumeFromCode)
        {
            return;
        }
        _isMuted = false;
        ApplyVolume(e.NewValue, persist: true);
        ShowVolumeOsd(e.NewValue);
    }

    private void OnVolumeButtonClick(object sender, RoutedEventArgs e)
    {
        ToggleMute();
    }

    private void OnVolumeSliderMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        HandleVolumeWheel(e);
    }

    private void HideVolumeOsd()
    {
        _volumeOsdTimer?.Stop();
        // Passing null removes any animation on Opacity, so the overlay is not left on an animated
        // value when it next opens.
        VolumeOsd.BeginAnimation(OpacityProperty, null);
        VolumeOsdPopup.IsOpen = false;
    }
}
