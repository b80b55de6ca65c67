/*
 * Runs the playlist pane, plays playlist entries, moves through the playlist when media ends, and
 * picks the audio output at startup, for command-line playback and for the sequence test run.
 * Saved playlists can be renamed, and showing, hiding or docking the pane resizes a normal window
 * around it. Output choice works over the OutputSelection in each output menu item's Tag:
 * FindFirstSelectionForKind and ChooseInitialOutput scan the ASIO and WASAPI submenus, and
 * FindMenuItemForSelection maps a selection back to its item by SameIdentity. Command-line and
 * sequence runs first call ValidateCliOverridesOrAbort, so a device substring that matches nothing
 * stops the run. The sequence run builds one test item per available output kind and runs
 * SequenceTestRunner once for each setup file found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback;
using MpcNe.Playback.Output;
using MpcNe.Playback.Video;
using MpcNe.Playlist;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace MpcNe
{
    public partial class MainWindow : Window
    {
        private void OnPlaylistRenameRequested(object sender, string oldName)
        {
            var prompt = new PromptDialog(
                LocalizationService.L("Playlist_Dialog_RenameTitle"),
                LocalizationService.L("Playlist_Dialog_RenameMessage"),
                oldName)
            {
                Owner = this,
            };
            if (prompt.ShowDialog() != true)
            {
                return;
            }

            // SanitizeName returns null for a name it rejects, and that case gets a warning.
            string? newName = PlaylistStore.SanitizeName(prompt.InputValue);
            if (newName == null)
            {
                MessageBox.Show(
                    this,
                    LocalizationService.L("Playlist_Error_InvalidName"),
                    LocalizationService.L("Playlist_Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            // The comparison ignores case, so a rename that only changes letter case returns here
            // without renaming.
            if (string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (ActivePlaylistStore.Exists(newName))
            {
                MessageBox.Show(
                    this,
                    string.Format(LocalizationService.L("Playlist_Error_RenameDuplicate"), newName),
                    LocalizationService.L("Playlist_Dialog_RenameTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            if (!ActivePlaylistStore.Rename(oldName, newName))
            {
                MessageBox.Show(
                    this,
                    LocalizationService.L("Playlist_Error_RenameFailed"),
                    LocalizationService.L("Playlist_Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // If the renamed playlist is the one the window is tied to, the tie follows the new
            // name, so later title auto-saves write to the renamed file.
            if (string.Equals(_selectedSavedPlaylistName, oldName, StringComparison.OrdinalIgnoreCase))
            {
                _selectedSavedPlaylistName = newName;
            }
            RefreshSavedPlaylistsCombo();
        }

        private void UpdatePlaylistMenuChecks()
        {
            PlaylistVisibleMenuItem.IsChecked = IsPlaylistPaneShown;
            PlaylistDockLeftMenuItem.IsChecked = _settings.PlaylistPaneSide == PlaylistPaneSide.Left;
            PlaylistDockRightMenuItem.IsChecked = _settings.PlaylistPaneSide == PlaylistPaneSide.Right;
            // The dock choices are disabled while the pane is hidden.
            PlaylistDockLeftMenuItem.IsEnabled = IsPlaylistPaneShown;
            PlaylistDockRightMenuItem.IsEnabled = IsPlaylistPaneShown;
        }

        private void OnPlaylistVisibleClick(object sender, RoutedEventArgs e)
        {
            SetPlaylistPaneVisibility(PlaylistVisibleMenuItem.IsChecked);
        }

        private void OnToolbarPlaylistClick(object sender, RoutedEventArgs e)
        {
            SetPlaylistPaneVisibility(!IsPlaylistPaneShown);
        }

        /// <summary>
        /// Shows or hides the pane. In a normal, non-full-screen window, the window also grows or
        /// shrinks by the pane width plus the splitter. Example: pane 300, splitter 5, width 1000
        /// gives 1305 on show, capped at the work-area width.
        /// </summary>
        private void SetPlaylistPaneVisibility(bool visible)
        {
            if (IsPlaylistPaneShown == visible)
            {
                // Re-syncs the menu even when nothing changes, since the clicked menu item may
                // have toggled its own check mark already.
                UpdatePlaylistMenuChecks();
                return;
            }

            bool wasNormalSized = WindowState == WindowState.Normal && !IsFullScreen;
            double splitterWidth = (double)FindResource("PlaylistSplitter_Width");
            double delta;
            if (visible)
            {
                delta = Math.Max(160, _settings.PlaylistPaneWidth) + splitterWidth;
            }
            else
            {
                // The current width is saved before hiding so the next show restores it; showing
                // uses at least 160.
                double paneWidth = EffectivePlaylistPaneWidth();
                _settings.PlaylistPaneWidth = paneWidth;
                delta = paneWidth + splitterWidth;
            }
            _settings.PlaylistPaneVisible = visible;
            // An explicit toggle clears the flag that marks the pane as hidden for full screen.
            _playlistPaneHiddenForFullScreen = false;
            ApplyPlaylistPaneLayout();
            UpdatePlaylistMenuChecks();

            if (wasNormalSized)
            {
                var workArea = CurrentWorkArea();
                bool paneOnLeft = _settings.PlaylistPaneSide == PlaylistPaneSide.Left;
                if (visible)
                {
                    // Never wider than the work area and never narrower than MinWidth.
                    double newWidth = Math.Max(MinWidth, Math.Min(Width + delta, workArea.Width));
                    if (paneOnLeft)
                    {
                        // With the pane docked left, Left moves by exactly the width gained, so
                        // the video area keeps its place on screen. Hiding does the mirror image.
                        Left -= newWidth - Width;
                    }
                    Width = newWidth;
                }
                else
                {
                    double newWidth = Math.Max(MinWidth, Width - delta);
                    if (paneOnLeft)
                    {
                        Left += Width - newWidth;
                    }
                    Width = newWidth;
                }
                ClampIntoWorkArea();
            }
        }

        private void OnToolbarPrevClick(object sender, RoutedEventArgs e)
        {
            _playlistViewModel.TryAdvanceToPrevious();
        }

        private void OnToolbarNextClick(object sender, RoutedEventArgs e)
        {
            _playlistViewModel.TryAdvanceToNext();
        }

        private void OnPlaylistSideClick(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem { Tag: PlaylistPaneSide side })
            {
                _settings.PlaylistPaneSide = side;
                ApplyPlaylistPaneLayout();
                UpdatePlaylistMenuChecks();
            }
        }

        /// <summary>
        /// Places video and pane in columns 0 and 2 with the splitter in column 1, according to the
        /// docking side. The widths follow the content, not the column names: the column holding
        /// the video is star-sized, and the pane's column gets the saved width (at least 160) when
        /// shown and 0 when hidden. The splitter column follows the same rule.
        /// </summary>
        private void ApplyPlaylistPaneLayout()
        {
            bool show = IsPlaylistPaneShown;
            var side = _settings.PlaylistPaneSide;
            double w = Math.Max(160, _settings.PlaylistPaneWidth);
            int videoCol = side == PlaylistPaneSide.Right ? 0 : 2;
            int playlistCol = side == PlaylistPaneSide.Right ? 2 : 0;

            Grid.SetColumn(VideoColumn, videoCol);
            Grid.SetColumn(PlaylistPaneControl, playlistCol);
            Grid.SetColumn(PlaylistSplitter, 1);

            if (show)
            {
                var star = new GridLength(1, GridUnitType.Star);
                var fixedW = new GridLength(w);
                if (videoCol == 0)
                {
                    CentralColumn0.Width = star;
                    PlaylistPaneColumn.Width = fixedW;
                }
                else
                {
                    CentralColumn0.Width = fixedW;
                    PlaylistPaneColumn.Width = star;
                }
                PlaylistSplitterColumn.Width = GridLength.Auto;
                PlaylistSplitter.Visibility = Visibility.Visible;
                PlaylistPaneControl.Visibility = Visibility.Visible;
            }
            else
            {
                var star = new GridLength(1, GridUnitType.Star);
                var zero = new GridLength(0);
                if (videoCol == 0)
                {
                    CentralColumn0.Width = star;
                    PlaylistPaneColumn.Width = zero;
                }
                else
                {
                    CentralColumn0.Width = zero;
                    PlaylistPaneColumn.Width = star;
                }
                PlaylistSplitterColumn.Width = zero;
                PlaylistSplitter.Visibility = Visibility.Collapsed;
                PlaylistPaneControl.Visibility = Visibility.Collapsed;
            }
        }

        private async void OnPlaylistPlayRequested(object? sender, PlaylistEntry entry)
        {
            await PlayEntryAsync(entry);
        }

        /// <summary>
        /// URL entries go through PlayUrlAsync. A local file is checked for existence, then opened
        /// and played, and a successful open resets the URL auto-skip streak. A failed open goes to
        /// the output fallback when an output item is known, and otherwise is logged and shown.
        /// </summary>
        private async Task PlayEntryAsync(PlaylistEntry entry)
        {
            if (PlaylistEntry.IsUrl(entry.FilePath))
            {
                await PlayUrlAsync(entry.FilePath, entry);
                return;
            }

            if (!EnsureLocalFileExists(entry.FilePath, "playlist play"))
            {
                return;
            }

            try
            {
                await _player.OpenAsync(entry.FilePath);
                ApplyInitialDisplay();
                _player.Play();
                ResetUrlAutoSkipStreak();
            }
            catch (Exception ex)
            {
                var outputItem = _currentOutputItem;
                if (outputItem != null)
                {
                    // true asks the fallback to start playback; only the display is refreshed here
                    // when the fallback reports success.
                    if (await HandleOutputFailureAndFallbackAsync(outputItem, ex, entry.FilePath, true))
                    {
                        ApplyInitialDisplay();
                    }
                }
                else
                {
                    AsioDiagnosticLog.Line($"[playlist play] no current output item: {ex}");
                    MessageBox.Show(
                        this,
                        LocalizationService.L("Error_OpenFailed"),
                        LocalizationService.L("Error_OutputTitle"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        private void OnPlaylistStopRequested(object? sender, EventArgs e)
        {
            CloseCurrentMedia();
        }

        /// <summary>
        /// Checked in order: a single .m3u8 among the paths loads as a playlist, and a single path
        /// the DVD handler accepts is played as a disc. Anything else is expanded to supported
        /// files and appended sorted; if no supported file remains, the drop is ignored.
        /// </summary>
        private async void OnPlaylistFilesDropped(object? sender, string[] paths)
        {
            string? playlistPath = TryGetSingleM3u8Path(paths);
            if (playlistPath != null)
            {
                await TryHandleExternalPlaylistAsync(playlistPath);
                return;
            }

            if (paths.Length == 1 && TryHandleDvdDisc(paths[0]))
            {
                return;
            }

            string[] expanded = ExpandSupportedPaths(paths);
            if (expanded.Length == 0)
            {
                return;
            }
            // Appending by drop is never a folder drop, so the flag is cleared before the entries
            // are added.
            _lastPlaylistWasFolderDrop = false;
            _playlistViewModel.AppendSorted(expanded);
        }

        private async void OnPlaylistUrlsDropped(object? sender, string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // A playlist-only URL loads as a playlist. Any other URL sets the kind from its
            // content and is appended as a single entry.
            if (SupportedUrlHosts.IsPlaylistOnlyUrl(url))
            {
                await TryHandleUrlPlaylistAsync(url);
                return;
            }

            _lastPlaylistWasFolderDrop = false;
            ApplyKindFromContent(new[] { url });
            _playlistViewModel.AppendSorted(new[] { url });
        }

        private void EnsurePlaylistPaneVisible()
        {
            if (IsPlaylistPaneShown)
            {
                return;
            }

            SetPlaylistPaneVisibility(true);
        }

        private void OnPlaylistClearRequested(object? sender, EventArgs e)
        {
            _playlistViewModel.Clear();
            ClearSavedPlaylistAssociation();
        }

        /// <summary>
        /// With the name cleared, AutoSaveResolvedUrlTitle writes nothing, so the cleared list
        /// cannot overwrite the saved playlist.
        /// </summary>
        private void ClearSavedPlaylistAssociation()
        {
            _selectedSavedPlaylistName = null;
            _lastPlaylistWasFolderDrop = false;
            PlaylistPaneControl.SetSelectedSavedPlaylist(null);
        }

        private void OnPlayerMediaEnded(object? sender, EventArgs e)
        {
            // An empty playlist ignores media end.
            if (!_playlistViewModel.HasEntries)
            {
                return;
            }

            // Queued on the window's dispatcher, so the repeat or advance runs on the UI thread
            // after the event handler has returned.
            Dispatcher.BeginInvoke(() =>
            {
                switch (_settings.PlaylistRepeatMode)
                {
                    case PlaylistRepeatMode.One:
                        _playlistViewModel.RepeatCurrent();
                        break;
                    default:
                        AdvanceToNextByRepeatMode();
                        break;
                }
            });
        }

        /// <summary>
        /// Repeat All wraps to entry 0 when there is no next entry; other modes stop at the end.
        /// Media end and the URL resolve auto-skip both use this; repeat One is handled before
        /// either reaches it.
        /// </summary>
        private void AdvanceToNextByRepeatMode()
        {
            switch (_settings.PlaylistRepeatMode)
            {
                case PlaylistRepeatMode.All:
                    if (!_playlistViewModel.TryAdvanceToNext())
                    {
                        _playlistViewModel.MoveTo(0);
                    }
                    break;
                default:
                    _playlistViewModel.TryAdvanceToNext();
                    break;
            }
        }

        /// <summary>
        /// Order matters. Device overrides are checked before anything else, then drivers and
        /// endpoints are logged, then the input is checked. The output switches only if an --output
        /// kind was given and both a selection and its menu item are found; otherwise playback uses
        /// the output already chosen.
        /// </summary>
        private async void OnCliAutoPlay(object sender, RoutedEventArgs e)
        {
            AsioDiagnosticLog.Header("CLI auto-play started");

            // When the user asks for a specific device, refuse to silently
            // do something else. Validate up front so the failure is loud.
            if (!ValidateCliOverridesOrAbort())
            {
                return;
            }

            LogDetectedAsioDrivers();
            LogAllEndpointFormats();

            if (!EnsureCliInputReady(
                out var filePath,
                out var url,
                out var playlistPath,
                out var dvdRootPath))
            {
                return;
            }

            if (CliOptions.OutputOverride is { } outputKind)
            {
                // With --asio-driver set, this returns only a matching driver, and
                // ValidateCliOverridesOrAbort has already ensured there is one.
                var sel = FindFirstSelectionForKind(outputKind);
                if (sel != null)
                {
                    var item = FindMenuItemForSelection(sel);
                    if (item != null)
                    {
                        await SwitchOutputAsync(item);
                    }
                }
            }

            await AutoPlayForInputAsync(filePath, url, playlistPath, dvdRootPath);
        }

        private async void OnSequenceRun(object sender, RoutedEventArgs e)
        {
            AsioDiagnosticLog.Header("Sequence completed — 全テスト完了");

            // Refuse a dirty run where the user asked for a specific device and
            // none matched.
            if (!ValidateCliOverridesOrAbort())
            {
                AsioDiagnosticLog.Header("Sequence aborted — --asio-driver / --wasapi-device matched no endpoint");
                return;
            }

            var items = new List<MpcNe.Playback.SequenceTestRunner.TestItem>();

            // Raised only when an item is added, so numbers have no gaps. With no ASIO driver,
            // WASAPI shared is 1 and exclusive is 2.
            int number = 0;

            // Items are added in fixed order: ASIO, WASAPI shared, WASAPI exclusive, each the
            // first match for its kind under the same rules FindFirstSelectionForKind applies.
            MenuItem? asioItem = FindFirstMenuItemForKind(OutputKind.Asio, CliOptions.AsioDriverSubstring);
            if (asioItem != null)
            {
                items.Add(new MpcNe.Playback.SequenceTestRunner.TestItem(
                    $"ASIO / {(asioItem.Tag as OutputSelection)?.DisplayName}",
                    ++number,
                    asioItem,
                    () => SwitchOutputAsync(asioItem)));
            }

            var wasapiSharedItem = FindFirstMenuItemForKind(OutputKind.WasapiShared, CliOptions.WasapiDeviceSubstring);
            if (wasapiSharedItem != null)
            {
                items.Add(new MpcNe.Playback.SequenceTestRunner.TestItem(
                    $"WASAPI 共有 / {(wasapiSharedItem.Tag as OutputSelection)?.DisplayName}",
                    ++number,
                    wasapiSharedItem,
                    () => SwitchOutputAsync(wasapiSharedItem)));
            }

            var wasapiExclusiveItem = FindFirstMenuItemForKind(OutputKind.WasapiExclusive, CliOptions.WasapiDeviceSubstring);
            if (wasapiExclusiveItem != null)
            {
                items.Add(new MpcNe.Playback.SequenceTestRunner.TestItem(
                    $"WASAPI 排他 / {(wasapiExclusiveItem.Tag as OutputSelection)?.DisplayName}",
                    ++number,
                    wasapiExclusiveItem,
                    () => SwitchOutputAsync(wasapiExclusiveItem)));
            }

            // With no output of any kind, the run stops before the folder check.
            if (items.Count == 0)
            {
                AsioDiagnosticLog.Header("Sequence aborted — no ASIO / WASAPI devices available");
                return;
            }

            // Scan EVERY subfolder under the user-chosen base dir for a video
            // file whose base name is "<prefix>_setup_1" (extension-free).
            var folder = CliOptions.PlaybackFolderPath;
            // An empty or missing base folder is logged, explained in a dialog that points to the
            // menu setting, and ends the run.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                AsioDiagnosticLog.Header($"Sequence aborted — setup-file folder not set or inaccessible: '{folder}'");
                MessageBox.Show(
                    this,
                    "シーケンスを実行するには、メニュー「設定 → ファイル設定 → シーケンス setup_1 → フォルダを設定...」(F5) でベースフォルダを選んでください。",
                    "シーケンス",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The subdirectory list only feeds the log and the not-found message; the setup files
            // drive the run.
            var (setupFiles, subdirs) = MpcNe.Playback.SequenceSetupFinder.FindPerBinSetupFiles(folder);
            AsioDiagnosticLog.Line(
                $"[sequence] scanning '{folder}': {subdirs.Count} subdirectory(ies); matched {setupFiles.Count} .bin file(s)");

            if (setupFiles.Count == 0)
            {
                // The message lists the names of the scanned subdirectories, or notes that there
                // were none.
                var examined = subdirs.Count == 0
                    ? $"  ・ '{folder}' にサブディレクトリが見つかりませんでした (X道場ファイル のような親フォルダが必要)"
                    : "  ・検査したディレクトリ (サブディレクトリ): "
                      + string.Join(" | ", subdirs.Select(Path.GetFileName));

                MessageBox.Show(
                    this,
                    "シーケンスを実行するには、次のうち少なくとも 1 つがベースフォルダ配下に必要です:\n"
                    + "  ・u-setup_1.wav / .mp4 / 拡張子なし (既定のシーケンスセットアップ)\n"
                    + "  ・bin サウンド_NN/u-setup_NN.wav (音声と動画はペアでサウンド/動画)\n"
                    + $"ベースフォルダ: {folder}\n"
                    + examined,
                    "シーケンス用セットアップファイルが見つかりません",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            foreach (var setupFile in setupFiles)
            {
                try
                {
                    // Files that are gone since the scan, or whose check throws, are skipped
                    // without stopping the run.
                    if (!File.Exists(setupFile))
                        continue;
                }
                catch
                {
                    continue;
                }

                // Path.Combine returns the second argument unchanged when it is rooted, so both
                // absolute and folder-relative setup paths resolve here.
                var extPath = Path.Combine(folder, setupFile);
                PlaylistEntry setupEntry;
                // The extension decides between a video entry and an audio entry.
                if (MpcNe.Playback.SequenceSetupFinder.IsVideoExtension(Path.GetExtension(extPath)))
                {
                    setupEntry = PlaylistEntry.FromVideo(extPath);
                }
                else
                {
                    setupEntry = PlaylistEntry.FromAudio(extPath);
                }
                string setupPath = setupEntry.FilePath;

                // Checked again against the entry's own path.
                if (!File.Exists(setupPath))
                {
                    AsioDiagnosticLog.Line($"[sequence] setup file vanished between scan and run: {setupPath}");
                    continue;
                }

                AsioDiagnosticLog.Line(
                    $"[sequence] === running over shared setup file: {setupPath}" +
                    $"  (bin={setupFiles.Contains(setupPath)})");
                AsioDiagnosticLog.Header(
                    $"Sequence setup file: {setupPath}");

                // A new runner per setup file, all sharing the same output test items. The awaited
                // call makes files run one after another, and closeWindowWhenDone false keeps the
                // window open for the next one.
                var runner = new MpcNe.Playback.SequenceTestRunner(
                    _player,
                    this,
                    GetEffectiveLocalPlaybackPath,
                    items,
                    setupEntry,
                    closeWindowWhenDone: false);
                await runner.RunAsync();
            }

            AsioDiagnosticLog.Header("Sequence completed — 全テスト完了");
        }


        /// <summary>
        /// Locate the first registered OutputSelection of the given kind,
        /// or null if none of that kind is registered. When the CLI asked
        /// for a specific ASIO driver, match only a driver whose ID
        /// contains that substring — returning null for a miss rather than
        /// silently landing on a different driver.
        /// </summary>
        private OutputSelection? FindFirstSelectionForKind(OutputKind kind)
        {
            if (kind == OutputKind.Asio)
            {
                var substring = CliOptions.AsioDriverSubstring;
                if (substring != null)
                {
                    foreach (var item in EnumerateOutputMenuItems(OutputAsioMenu))
                    {
                        if (item.Tag is OutputSelection sel
                            && sel.Kind == OutputKind.Asio
                            && sel.Id is not null
                            && sel.Id.Contains(substring, StringComparison.OrdinalIgnoreCase))
                        {
                            return sel;
                        }
                    }
                    return null;
                }
            }

            // On ASIO, if the user doesn't specify a driver, prefer a well-
            // known stable one over the enumeration order.
            if (kind == OutputKind.Asio)
            {
                // The outer loop runs over preferences, so preference order beats menu order. If
                // the menu lists a Focusrite driver before an RME one, the RME driver wins because
                // "RME" is tried first.
                foreach (var prefer in PreferredAsioDriverSubstrings)
                {
                    foreach (var item in EnumerateOutputMenuItems(OutputAsioMenu))
                    {
                        if (item.Tag is OutputSelection sel
                            && sel.Kind == OutputKind.Asio
                            && sel.Id is not null
                            && sel.Id.Contains(prefer, StringComparison.OrdinalIgnoreCase))
                        {
                            return sel;
                        }
                    }
                }
            }

            var root = kind switch
            {
                OutputKind.Asio => OutputAsioMenu,
                OutputKind.WasapiShared => OutputWasapiSharedMenu,
                OutputKind.WasapiExclusive => OutputWasapiExclusiveMenu,
                _ => OutputWasapiSharedMenu,
            };

            // WASAPI CLI override: match by friendly-name substring.
            if (kind is OutputKind.WasapiShared or OutputKind.WasapiExclusive)
            {
                var substring = CliOptions.WasapiDeviceSubstring;
                if (substring != null)
                {
                    foreach (var item in EnumerateOutputMenuItems(root))
                    {
                        // Requiring a non-null Id excludes the default-device item, so a
                        // --wasapi-device substring can only pick a named endpoint. A miss returns
                        // null instead of falling through.
                        if (item.Tag is OutputSelection sel
                            && sel.Kind == kind
                            && sel.Id is not null
                            && sel.DisplayName.Contains(substring, StringComparison.OrdinalIgnoreCase))
                        {
                            return sel;
                        }
                    }
                    return null;
                }
            }

            // Without an override this is the first item of that kind in its submenu, which can be
            // the default-device item.
            foreach (var item in EnumerateOutputMenuItems(root))
            {
                if (item.Tag is OutputSelection sel && sel.Kind == kind)
                {
                    return sel;
                }
            }
            return null;
        }

        /// <summary>
        /// If --asio-driver or --wasapi-device is set, verify that an endpoint
        /// matching the substring exists. On miss, logs the full list of what
        /// IS available and returns false so the caller can abort.
        /// </summary>
        private bool ValidateCliOverridesOrAbort()
        {
            // Both overrides are checked even after one fails, so every miss is logged before
            // returning false. ASIO matches on Id. WASAPI matches on DisplayName across the shared
            // and exclusive menus, and a hit in either one is enough.
            bool ok = true;

            var asioOverride = CliOptions.AsioDriverSubstring;
            if (asioOverride != null)
            {
                bool hit = false;
                foreach (var item in EnumerateOutputMenuItems(OutputAsioMenu))
                {
                    if (item.Tag is OutputSelection sel
                        && sel.Kind == OutputKind.Asio
                        && sel.Id is not null
                        && sel.Id.Contains(asioOverride, StringComparison.OrdinalIgnoreCase))
                    {
                        hit = true;
                        break;
                    }
                }
                if (!hit)
                {
                    var available = new System.Collections.Generic.List<string>();
                    foreach (var item in EnumerateOutputMenuItems(OutputAsioMenu))
                    {
                        if (item.Tag is OutputSelection sel
                            && sel.Kind == OutputKind.Asio
                            && sel.Id is not null)
                        {
                            available.Add(sel.Id);
                        }
                    }
                    AsioDiagnosticLog.Header(
                        $"sequence aborted — --asio-driver '{asioOverride}' matched no driver. "
                      + $"Available: {string.Join(" | ", available)}");
                    ok = false;
                }
            }

            var wasapiOverride = CliOptions.WasapiDeviceSubstring;
            if (wasapiOverride != null)
            {
                bool hit = false;
                foreach (var root in new[] { OutputWasapiSharedMenu, OutputWasapiExclusiveMenu })
                {
                    foreach (var item in EnumerateOutputMenuItems(root))
                    {
                        if (item.Tag is OutputSelection sel
                            && sel.Id is not null
                            && sel.DisplayName.Contains(wasapiOverride, StringComparison.OrdinalIgnoreCase))
                        {
                            hit = true;
                            break;
                        }
                    }
                    if (hit) break;
                }
                if (!hit)
                {
                    // A set, so an endpoint listed in both the shared and exclusive menus appears
                    // once.
                    var available = new System.Collections.Generic.HashSet<string>();
                    foreach (var root in new[] { OutputWasapiSharedMenu, OutputWasapiExclusiveMenu })
                    {
                        foreach (var item in EnumerateOutputMenuItems(root))
                        {
                            if (item.Tag is OutputSelection sel && sel.Id is not null)
                            {
                                available.Add(sel.DisplayName);
                            }
                        }
                    }
                    AsioDiagnosticLog.Header(
                        $"sequence aborted — --wasapi-device '{wasapiOverride}' matched no endpoint. "
                      + $"Available: {string.Join(" | ", available)}");
                    ok = false;
                }
            }

            return ok;
        }

        private void LogDetectedAsioDrivers()
        {
            var drivers = new System.Collections.Generic.List<string>();
            // Only named ASIO items count. With none, the log line is just the prefix.
            foreach (var item in EnumerateOutputMenuItems(OutputAsioMenu))
            {
                if (item.Tag is OutputSelection sel
                    && sel.Kind == OutputKind.Asio
                    && sel.Id is not null)
                {
                    drivers.Add(sel.Id);
                }
            }
            var line = string.Join(" | ", drivers);
            AsioDiagnosticLog.Line("[ASIO drivers detected] " + line);
        }

        /// <summary>
        /// Log every active render endpoint's declared DeviceFormat (from
        /// PKEY_AudioEngine_DeviceFormat, offline panel) and its actual
        /// MixFormat (live API reading).
        /// </summary>
        private static void LogAllEndpointFormats()
        {
            // A failure before or during enumeration, such as finding the default endpoint, logs
            // one line and lists nothing. Each device's two reads fail separately and are recorded
            // as fail: plus the exception type, so one bad device doesn't stop the rest.
            try
            {
                using var enumr = new MMDeviceEnumerator();
                string defaultId = enumr
                    .GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    .ID;
                foreach (var dev in enumr.EnumerateAudioEndPoints(
                    DataFlow.Render, DeviceState.Active))
                {
                    string deviceFormat = "?";
                    string mixFormat = "?";
                    try
                    {
                        // PKEY_AudioEngine_DeviceFormat = FMTID {f19f064d-
                        // 082c-4e27-bc73-6882a1bb8e4c}, pid 0 (audioenginebaseapo.h).
                        // Values come back as a WAVEFORMATEXTENSIBLE blob.
                        var pkey = new PropertyKey(
                            new Guid("f19f064d-082c-4e27-bc73-6882a1bb8e4c"), 0);
                        var v = dev.Properties[pkey].Value;
                        if (v is byte[] bytes)
                        {
                            // Pin the buffer and marshal it directly at its start.
                            var handle = System.Runtime.InteropServices.GCHandle.Alloc(
                                bytes, System.Runtime.InteropServices.GCHandleType.Pinned);
                            try
                            {
                                var wave = WaveFormat.MarshalFromPtr(handle.AddrOfPinnedObject());
                                deviceFormat = $"{wave.SampleRate}Hz {wave.BitsPerSample}bit";
                            }
                            finally
                            {
                                handle.Free();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        deviceFormat = "fail:" + ex.GetType().Name;
                    }
                    try
                    {
                        var wave = dev.AudioClient.MixFormat;
                        mixFormat = $"{wave.SampleRate}Hz {wave.BitsPerSample}bit";
                    }
                    catch (Exception ex)
                    {
                        mixFormat = "fail:" + ex.GetType().Name;
                    }
                    AsioDiagnosticLog.Line(
                        $"[endpoints] {(dev.ID == defaultId ? "*DEFAULT* " : "")}" +
                        $"id='{dev.ID}' name='{dev.FriendlyName}' " +
                        $"DeviceFormat={deviceFormat} MixFormat={mixFormat}");
                }
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[endpoints] enum failed: {ex}");
            }
        }

        /// <summary>
        /// Yields ASIO items, then WASAPI shared, then exclusive, so FindMenuItemForSelection
        /// returns the first match in that order.
        /// </summary>
        private System.Collections.Generic.IEnumerable<MenuItem> AllOutputMenuItems()
        {
            foreach (var item in EnumerateOutputMenuItems(OutputAsioMenu))
                yield return item;
            foreach (var item in EnumerateOutputMenuItems(OutputWasapiSharedMenu))
                yield return item;
            foreach (var item in EnumerateOutputMenuItems(OutputWasapiExclusiveMenu))
                yield return item;
        }

        /// <summary>
        /// Only direct MenuItem children are yielded. Separators and other item types are skipped,
        /// and nested submenus are not entered.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MenuItem> EnumerateOutputMenuItems(MenuItem parent)
        {
            foreach (var item in parent.Items)
            {
                if (item is MenuItem mi)
                {
                    yield return mi;
                }
            }
        }

        /// <summary>
        /// Matches by SameIdentity, not by display text.
        /// </summary>
        private MenuItem? FindMenuItemForSelection(OutputSelection needle)
        {
            foreach (var item in AllOutputMenuItems())
            {
                if (item.Tag is OutputSelection sel && sel.SameIdentity(needle))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Determine the sink to open at startup. If settings say a specific
        /// device/driver, honour it (matching against what actually exists on
        /// this run). If not, prefer a known reliable ASIO driver, then the
        /// WASAPI default, so the player does not silently land on a different
        /// output each run.
        /// </summary>
        private (IAudioSink sink, MenuItem item) ChooseInitialOutput()
        {
            // The saved kind and device come first, with the command line able to override the
            // kind. TryInstantiate may replace a missing WASAPI device with the default item of
            // the same kind.
            var savedSelection = BuildSelectionFromSettings();
            if (savedSelection != null)
            {
                var match = TryInstantiate(savedSelection);
                if (match is { sink: not null, item: not null } found)
                {
                    AsioDiagnosticLog.Line($"[selection] from settings: {savedSelection.Kind} ({savedSelection.DisplayName})");
                    return found;
                }
                AsioDiagnosticLog.Line($"[selection] settings entry {savedSelection.Kind}/{savedSelection.Id ?? "(default)"} unavailable — falling back");
            }

            // No saved output: prefer any reliable known ASIO driver before
            // falling all the way back to WASAPI.
            foreach (var prefer in PreferredAsioDriverSubstrings)
            {
                foreach (var item in EnumerateOutputMenuItems(OutputAsioMenu))
                {
                    if (item.Tag is OutputSelection sel
                        && sel.Kind == OutputKind.Asio)
                    {
                        var name = sel.Id;
                        if (name is not null && name.Contains(prefer, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                AsioDiagnosticLog.Line($"[ASIO selection] preferred fallback: {name} (matched '{prefer}')");
                                return (sel.CreateSink(), item);
                            }
                            catch (Exception ex)
                            {
                                AsioDiagnosticLog.Line($"[ASIO selection] preferred driver '{name}' failed: {ex.Message}");
                            }
                        }
                    }
                }
            }

            AsioDiagnosticLog.Line("[selection] defaulting to WASAPI shared / default device");
            // Last resort: the WASAPI shared default item. If that item is missing this throws,
            // and a CreateSink failure here is not caught.
            var defaultSel = new OutputSelection(OutputKind.WasapiShared, null, LocalizationService.L("Menu_Output_WasapiDefault"));
            var defaultItem = FindMenuItemForSelection(defaultSel)
                ?? throw new InvalidOperationException("WASAPI shared menu missing default item.");
            return (defaultSel.CreateSink(), defaultItem);
        }

        /// <summary>
        /// Construct what we'd plausibly run with — CLI override for kind if
        /// supplied (the id still comes from the saved output when the kinds
        /// match), otherwise the saved kind.
        /// </summary>
        private OutputSelection? BuildSelectionFromSettings()
        {
            // The command-line kind wins, but the saved id is kept only when the kinds agree.
            // Saved ASIO "X" with a WASAPI shared override gives the shared default device; saved
            // exclusive "Y" with no override gives exclusive "Y".
            var saved = _settings.Output;
            var kind = CliOptions.OutputOverride ?? saved?.Kind;
            if (kind == null)
            {
                return null;
            }

            string? id = saved != null && saved.Kind == kind.Value ? saved.Id : null;

            // ASIO without an id returns null, which sends ChooseInitialOutput on to the preferred
            // drivers.
            if (kind == OutputKind.Asio)
            {
                return string.IsNullOrEmpty(id)
                    ? null
                    : new OutputSelection(OutputKind.Asio, id, id);
            }

            var display = id ?? LocalizationService.L("Menu_Output_WasapiDefault");
            return new OutputSelection(kind.Value, id, display);
        }

        /// <summary>
        /// Returns null when no item matches, the Tag is not a selection, or CreateSink throws, and
        /// the caller then moves to its other fallbacks. A WASAPI device missing on this run falls
        /// back to its kind's default-device item. The sink is built from the matched item's
        /// selection, not from the needle.
        /// </summary>
        private (IAudioSink sink, MenuItem item)? TryInstantiate(OutputSelection needle)
        {
            var item = FindMenuItemForSelection(needle);
            if (item == null)
            {
                if (needle.Kind is OutputKind.WasapiShared or OutputKind.WasapiExclusive)
                {
                    var defaultSel = new OutputSelection(needle.Kind, null, LocalizationService.L("Menu_Output_WasapiDefault"));
                    item = FindMenuItemForSelection(defaultSel);
                    if (item is { Tag: OutputSelection sel })
                    {
                        try
                        {
                            return (sel.CreateSink(), item);
                        }
                        catch (Exception ex)
                        {
                            AsioDiagnosticLog.Line($"[selection] default fallback for {needle.Kind} failed: {ex.Message}");
                            return null;
                        }
                    }
                }
                return null;
            }
            if (item.Tag is not OutputSelection selection)
            {
                return null;
            }
            try
            {
                return (selection.CreateSink(), item);
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[selection] {selection.Kind}/{selection.Id ?? "(default)"} failed to instantiate: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Stores only the kind and id of the current output item; nothing is saved when there is
        /// no current item or its Tag is not a selection. The display text is rebuilt later in
        /// BuildSelectionFromSettings.
        /// </summary>
        private void SaveOutputSelection()
        {
            if (_currentOutputItem?.Tag is not OutputSelection sel)
            {
                return;
            }

            _settings.Output = new SavedOutputSelection(sel.Kind, sel.Id);
            _settings.Save();
        }
    }
}
