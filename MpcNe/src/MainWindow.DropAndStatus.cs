/*
 * Takes in drag-and-drop input and updates the status bar for the main window. Dropped paths are
 * filtered by supported audio/video extensions, and folders are expanded into DVD title-set IFO
 * paths or naturally sorted top-level files. A folder can be loaded as a saved playlist. That
 * playlist may later be renamed to "Artist - Album" when tag loading reports uniform tags:
 * `_lastPlaylistWasFolderDrop` carries that intent from `LoadFolderAsPlaylist` to
 * `TryAutoRenameFolderPlaylist`, and both use `_selectedSavedPlaylistName`. `UpdateStateDisplay`
 * sets the title, button enablement and timers from the player state, then refreshes the time and
 * format text from the player and its sink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MpcNe.Localization;
using MpcNe.Configuration;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Playlist;

namespace MpcNe;

public partial class MainWindow : Window
{
    /// <summary>D&amp;DでPlaylistを空にせず1ファイル再生する経路。失敗時はHandleOutputFailureAndFallbackAsyncで出力をフォールバックする。</summary>
    private async Task PlayDroppedSingleAsync(string path)
    {
        // The playlist itself is left untouched. Only its current marker is cleared, the display
        // is reset, and playback starts, all after OpenAsync has completed.
        try
        {
            await _player.OpenAsync(path);
            _playlistViewModel.ClearCurrentMarker();
            ApplyInitialDisplay();
            _player.Play();
        }
        catch (Exception ex)
        {
            if (_currentOutputItem != null)
            {
                // The fallback receives the failing output item, the exception and the path, and
                // with autoPlayOnSuccess it starts playback itself. On success, only the marker
                // and display reset from the normal path are repeated here.
                if (await HandleOutputFailureAndFallbackAsync(_currentOutputItem, ex, path, autoPlayOnSuccess: true))
                {
                    _playlistViewModel.ClearCurrentMarker();
                    ApplyInitialDisplay();
                }
            }
            else
            {
                // Without a current output item there is nothing to fall back from, so the failure
                // is only logged and shown to the user.
                AsioDiagnosticLog.Line($"[drop failure] no current output item: {ex}");
                MessageBox.Show(this, LocalizationService.L("Error_OpenFailed"), LocalizationService.L("Error_OutputTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Loose files come first, then the contents of each dropped folder in drop order. For example,
    /// ["a.flac", "Album", "note.txt"] gives ["a.flac", ...files of Album]; "note.txt" is dropped
    /// because its extension is unsupported.
    /// </summary>
    private static string[] ExpandSupportedPaths(string[] paths)
    {
        string[] topLevelFiles = FilterSupportedFiles(paths);
        string[] expanded = paths
            .Where(Directory.Exists)
            .SelectMany(EnumerateSupportedFilesInFolder)
            .ToArray();
        return topLevelFiles.Concat(expanded).ToArray();
    }

    /// <summary>
    /// The URL must pass all three checks: it is readable from the drop data, its host is
    /// supported, and the drop point is inside the video area. Any failure returns null, so the
    /// caller does not treat the drop as a URL.
    /// </summary>
    private string? TryGetAcceptableUrlDrop(DragEventArgs e)
    {
        string? url = MpcNe.Configuration.DropUrlReader.TryGetUrl(e);
        if (url == null) { return null; }
        if (!MpcNe.Configuration.SupportedUrlHosts.IsSupported(url)) { return null; }
        if (!IsDropInsideVideoArea(e)) { return null; }
        return url;
    }

    /// <summary>座標が VideoArea の範囲内かを判定（drop の URL 受理/拒否のゲート用）。</summary>
    private bool IsDropInsideVideoArea(DragEventArgs e)
    {
        // Before layout, or while the area has zero size, every URL drop is rejected. The bounds
        // are half-open, so a point exactly at ActualWidth counts as outside.
        if (VideoArea.ActualWidth <= 0 || VideoArea.ActualHeight <= 0) { return false; }
        Point p = e.GetPosition(VideoArea);
        return p.X >= 0 && p.Y >= 0 && p.X < VideoArea.ActualWidth && p.Y < VideoArea.ActualHeight;
    }

    private static string[] TryGetExpandedSupportedDropPaths(DragEventArgs e)
    {
        // Returns an empty array rather than null, so callers only need to check Length.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return System.Array.Empty<string>();
        }

        // This also covers drop data that exists but is not a string array.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
        {
            return System.Array.Empty<string>();
        }

        return ExpandSupportedPaths(paths);
    }

    /// <summary>
    /// Keeps input order and skips names without an extension. Only the extension is examined; the
    /// file's existence is not checked.
    /// </summary>
    private static string[] FilterSupportedFiles(string[] files)
    {
        var result = new List<string>(files.Length);
        foreach (string f in files)
        {
            string ext = Path.GetExtension(f);
            if (string.IsNullOrEmpty(ext)) { continue; }
            if (SupportedAudioFormats.DottedExtensions.Contains(ext) ||
                SupportedVideoFormats.DottedExtensions.Contains(ext))
            {
                result.Add(f);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Only a drop of exactly one path that is an existing directory counts. Multi-item drops yield
    /// null.
    /// </summary>
    private static string? TryGetSingleFolderDrop(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) { return null; }
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length != 1) { return null; }
        if (!Directory.Exists(paths[0])) { return null; }
        return paths[0];
    }

    /// <summary>単一 .m3u8 ファイルを取り出す判定。</summary>
    private static string? TryGetSingleM3u8Path(string[] paths)
    {
        // Requires exactly one path, a ".m3u8" extension compared case-insensitively ("LIST.M3U8"
        // passes), and an existing file.
        if (paths.Length != 1) { return null; }
        string p = paths[0];
        if (!string.Equals(Path.GetExtension(p), ".m3u8", StringComparison.OrdinalIgnoreCase)) { return null; }
        if (!File.Exists(p)) { return null; }
        return p;
    }

    private static string? TryGetSingleM3u8Drop(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) { return null; }
        // An empty array is not rejected here; TryGetSingleM3u8Path returns null for it through
        // its Length check.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) { return null; }
        return TryGetSingleM3u8Path(paths);
    }

    // VIDEO_TS.IFO から解決したタイトルセットの IFO パス群があればそれを返す。
    // 解決できないときはフォルダ直下の対応拡張子ファイルを自然順ソートで返す。
    // 列挙の失敗は例外の型名とメッセージをログに記録し、空配列を返す。
    private static string[] EnumerateSupportedFilesInFolder(string folderPath)
    {
        try
        {
            IReadOnlyList<string> ifoOrdered = DvdVobSet.ResolveDiscTitleSetIfoPaths(
                Path.Combine(folderPath, "VIDEO_TS.IFO"));
            // A non-empty IFO result wins and is returned as-is, with no extension filtering or
            // sorting.
            if (ifoOrdered.Count > 0)
            {
                return ifoOrdered.ToArray();
            }

            var files = new List<string>();
            // TopDirectoryOnly means subfolders are never descended into.
            foreach (string f in Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly))
            {
                string ext = Path.GetExtension(f);
                if (string.IsNullOrEmpty(ext)) { continue; }
                if (SupportedAudioFormats.DottedExtensions.Contains(ext) ||
                    SupportedVideoFormats.DottedExtensions.Contains(ext))
                {
                    files.Add(f);
                }
            }
            // Natural order puts "track2" before "track10", which plain ordinal sorting would
            // reverse.
            files.Sort(NaturalStringComparer.Instance);
            return files.ToArray();
        }
        catch (Exception ex)
        {
            // The catch covers both the IFO resolution and the enumeration. Either failure yields
            // an empty array, which LoadFolderAsPlaylist then reports as an empty folder.
            AsioDiagnosticLog.Line($"[FolderDrop] enumerate failed for '{folderPath}': {ex.GetType().Name}: {ex.Message}");
            return System.Array.Empty<string>();
        }
    }

    private void HandleFolderDrop(string folderPath)
    {
        // Fresh user drop: artist/album guard enabled
        LoadFolderAsPlaylist(folderPath, customSavedName: null, enableArtistAlbumAutoRename: true);
    }

    /// <summary>
    /// Shared entry point for loading a folder as a playlist. Saves the playlist under
    /// <paramref name="customSavedName"/> when provided; otherwise uses the folder name sanitized.
    /// User-dropped folder playlists may later auto-match the saved name to the
    /// Artist+Album of the loaded tracks.
    /// </summary>
    /// <param name="folderPath">Folder whose audio/video files are enumerated and queued.</param>
    /// <param name="customSavedName">If non-null, overrides the default derived save name.</param>
    /// <param name="enableArtistAlbumAutoRename">When true, post-load may auto-rename to Artist - Album.</param>
    /// <param name="initialShuffleOn">When true, the loaded playlist plays in shuffled order.</param>
    private void LoadFolderAsPlaylist(string folderPath, string? customSavedName, bool enableArtistAlbumAutoRename = false, bool initialShuffleOn = false)
    {
        string[] files = EnumerateSupportedFilesInFolder(folderPath);
        // When nothing is playable, the current playlist is kept and only an information box is
        // shown.
        if (files.Length == 0)
        {
            MessageBox.Show(this, LocalizationService.L("Playlist_Error_FolderEmpty"),
                LocalizationService.L("Playlist_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // 内容から Kind を再判定する。
        ApplyKindFromContent(files);

        // Show the Playlist pane before playlist-size auto-fit so height uses the real pane.
        EnsurePlaylistPaneVisible();
        // Auto-fit adjusts height only. OnPlaylistTagsLoaded can later complete a pending fit once
        // tags arrive.
        RequestPlaylistAutoFit(applyWidth: false);

        // フォルダドロップでは現Playlistを置き換える。
        _playlistViewModel.ReplaceWithSorted(files, initialShuffleOn);

        // The default name is the last path segment after trailing separators are trimmed, so
        // "D:\Music\Album\" becomes "Album".
        string name = string.IsNullOrWhiteSpace(customSavedName)
            ? Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            : customSavedName!;
        string? sanitized = PlaylistStore.SanitizeName(name);
        // At this point the view already holds the new entries. Returning here leaves them unsaved
        // and not marked clean, and the rename flag is not set.
        if (sanitized == null)
        {
            AsioDiagnosticLog.Line($"[FolderLoad] name '{name}' sanitized to empty");
            return;
        }

        // A save failure likewise keeps the replaced list in the view, unsaved.
        if (!ActivePlaylistStore.Save(sanitized, _playlistViewModel.Entries))
        {
            MessageBox.Show(this, LocalizationService.L("Playlist_Error_SaveFailed"),
                LocalizationService.L("Playlist_Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _selectedSavedPlaylistName = sanitized;
        _playlistViewModel.MarkClean();
        // The flag is set only after a successful save. The next tags-loaded event consumes it in
        // TryAutoRenameFolderPlaylist.
        _lastPlaylistWasFolderDrop = enableArtistAlbumAutoRename;
        RefreshSavedPlaylistsCombo();
        // Move keyboard focus to the first entry of the loaded playlist so arrow / Enter shortcuts
        // start operating on the queue immediately.
        PlaylistPaneControl.FocusFirstEntry();
    }

    private void OnPlaylistTagsLoaded(object? sender, PlaylistViewModel.TagsLoadedInfo info)
    {
        // The rename runs before auto-fit. `_autoFitGotTags` records that tags have arrived, and
        // is set only while a fit is still pending.
        TryAutoRenameFolderPlaylist(info);
        if (_pendingPlaylistAutoFit)
        {
            _autoFitGotTags = true;
            TryApplyPlaylistAutoFit();
        }
    }

    private void TryAutoRenameFolderPlaylist(PlaylistViewModel.TagsLoadedInfo info)
    {
        if (!_lastPlaylistWasFolderDrop) { return; }
        // Consume the flag up front so a failure path doesn't retry on the next user-initiated event.
        _lastPlaylistWasFolderDrop = false;

        // All tracks must share one artist and one album, and both must be non-empty. Artist "X"
        // with album "Y" targets "X - Y" after sanitizing.
        if (!info.UniformArtistAndAlbum) { return; }
        if (string.IsNullOrEmpty(info.Artist) || string.IsNullOrEmpty(info.Album)) { return; }

        string? currentName = _selectedSavedPlaylistName;
        if (string.IsNullOrEmpty(currentName)) { return; }

        string? newName = PlaylistStore.SanitizeName(info.Artist! + " - " + info.Album!);
        if (string.IsNullOrEmpty(newName)) { return; }
        // An ordinal match means the playlist already has that name, so nothing changes.
        if (string.Equals(currentName, newName, StringComparison.Ordinal)) { return; }

        // In the fallback, the old name is deleted only after the save under the new name
        // succeeds, so at least one stored copy always remains. If that save fails, the selected
        // name stays unchanged.
        if (!ActivePlaylistStore.Rename(currentName, newName))
        {
            // Fall back to explicit save + delete when rename fails.
            if (!ActivePlaylistStore.Save(newName, _playlistViewModel.Entries))
            {
                AsioDiagnosticLog.Line($"[FolderDrop] auto-rename Save to '{newName}' failed");
                return;
            }
            ActivePlaylistStore.Delete(currentName);
        }

        _selectedSavedPlaylistName = newName;
        _playlistViewModel.MarkClean();
        RefreshSavedPlaylistsCombo();
    }

    private void UpdateStateDisplay()
    {
        // Any state without a case here gets an empty label.
        PlaybackState state = _player.State;
        StateStatusItem.Content = state switch
        {
            PlaybackState.Idle => LocalizationService.L("State_Idle"),
            PlaybackState.Loading => LocalizationService.L("State_Loading"),
            PlaybackState.Ready => LocalizationService.L("State_Ready"),
            PlaybackState.Playing => LocalizationService.L("State_Playing"),
            PlaybackState.Paused => LocalizationService.L("State_Paused"),
            PlaybackState.Stopped => LocalizationService.L("State_Stopped"),
            PlaybackState.Error => LocalizationService.L("State_Error"),
            _ => string.Empty
        };

        // ウィンドウタイトル: <App_Title> - [<抽出元表示>] <表示名>
        string appTitle = LocalizationService.L("App_Title");
        string? currentPath = _player.CurrentPath;
        if (currentPath != null)
        {
            // Resulting title: "<App_Title> - [<formatted source label>] <display title>". The
            // display title falls back to the file name when no display title is set.
            string displayTitle = _player.CurrentDisplayTitle ?? Path.GetFileName(currentPath);
            if (!string.IsNullOrEmpty(_player.CurrentSourceLabel))
            {
                string displayLabel = MpcNe.Configuration.ExtractorDisplayNames.Format(_player.CurrentSourceLabel);
                displayTitle = "[" + displayLabel + "] " + displayTitle;
            }
            Title = appTitle + " - " + displayTitle;
        }
        else
        {
            Title = appTitle;
        }

        // Idle and Loading count as having no media, so Play/Pause, Stop, the slider and File >
        // Close are all disabled in those states. Play/Pause is enabled when playing or when
        // resumable (Ready, Paused, Stopped, Ended).
        bool hasMedia = state != PlaybackState.Idle && state != PlaybackState.Loading;
        bool canPlay = hasMedia && (state == PlaybackState.Ready || state == PlaybackState.Paused || state == PlaybackState.Stopped || state == PlaybackState.Ended);
        bool isPlaying = state == PlaybackState.Playing;
        PlayPauseButton.IsEnabled = canPlay || isPlaying;

        // Content は icon リソース、ToolTip は Button_Play/Button_Pause 語句。
        // 再生中は Pause、それ以外は Play を表示
        string playPauseIconKey = isPlaying ? "Icon_Pause" : "Icon_Play";
        string playPauseToolTipKey = isPlaying ? "Button_Pause" : "Button_Play";
        // The icon is replaced only when the resource is a string. The tooltip uses a resource
        // reference, so it follows later changes to that resource.
        if (TryFindResource(playPauseIconKey) is string playPauseIcon)
        {
            PlayPauseButton.Content = playPauseIcon;
        }
        PlayPauseButton.SetResourceReference(ToolTipProperty, playPauseToolTipKey);
        // Stop is enabled only while playing or paused.
        StopButton.IsEnabled = hasMedia && (state == PlaybackState.Playing || state == PlaybackState.Paused);
        PositionSlider.IsEnabled = hasMedia;
        FileCloseMenuItem.IsEnabled = hasMedia;

        // The position timer runs only while playing. The drift stopwatch is started only if idle
        // and is stopped, not reset, otherwise, so its elapsed time accumulates across pauses.
        if (state == PlaybackState.Playing)
        {
            _positionTimer.Start();
            if (!_driftStopwatch.IsRunning)
            {
                _driftStopwatch.Start();
            }
        }
        else
        {
            _positionTimer.Stop();
            _driftStopwatch.Stop();
        }

        // Time and format text are refreshed on every state update.
        UpdateTimeDisplay();
        UpdateFormatDisplay();
    }

    private void UpdateFormatDisplay()
    {
        UpdateVideoFormatDisplay();

        // An Idle player or a missing device format leaves the format item blank.
        if (_player.State == PlaybackState.Idle)
        {
            FormatStatusItem.Content = string.Empty;
            return;
        }

        var devFormat = _player.Sink.DeviceFormat;
        if (devFormat == null)
        {
            FormatStatusItem.Content = string.Empty;
            return;
        }

        var (deviceRate, devBitsRaw, isFloat) = devFormat.Value;

        // 単位のローカライズ文字列
        var bitUnit = LocalizationService.L("Unit_Bit");
        var kHzUnit = LocalizationService.L("Unit_KHz");

        // DSD ソースは DSD倍率 / 生レート → デバイスレート を表示。
        var sourceFormat = _player.Sink.CurrentFormat;
        // A DSD source replaces the whole PCM text with "DSD<multiplier> / <raw rate> → <DsdPcm
        // label> <device rate>". For example, a device output rate of 352800 shows as "352.8kHz".
        if (sourceFormat is { DsdMultiplier: > 0 } dsdFmt)
        {
            int dsdRate = dsdFmt.DsdMultiplier;
            string megaHzUnit = LocalizationService.L("Unit_MHz");
            string rateLabel = DsdSourceFormat.FormatRawRateLabel(dsdRate, megaHzUnit);

            // デバイス出力レートがあればそれを、なければデバイスフォーマットのレートを表示
            int displayedDeviceRate = _player.Sink.DeviceOutputSampleRate ?? deviceRate;
            string deviceRateLabel = FormatRateLabel(displayedDeviceRate, kHzUnit);

            string dsdPcmLabel = LocalizationService.L("Status_Format_DsdPcm");
            FormatStatusItem.Content = $"DSD{dsdRate} / {rateLabel} → {dsdPcmLabel} {deviceRateLabel}";
            return;
        }

        // コンテナ名がコーデック名と一致・包含・含意する場合はコーデック名の表示を省く。
        var srcFormat = _player.Sink.CurrentFormat;
        string? sourceCodecName = srcFormat?.SourceCodecName;
        string? sourceContainerName = srcFormat?.SourceContainerName;
        bool srcIsLossy = srcFormat?.IsLossy ?? false;
        // 非可逆コーデックではビット深度を表示しない
        bool hideBitsField = srcIsLossy;
        // The codec name is hidden when the container equals it, contains it in parentheses, or
        // implies it. For example, container "FLAC" with codec "flac", or "MP4 (AAC)" with codec
        // "AAC", both show only the container.
        bool hideCodecName = !string.IsNullOrEmpty(sourceCodecName)
            && !string.IsNullOrEmpty(sourceContainerName)
            && (sourceContainerName.Equals(sourceCodecName, StringComparison.OrdinalIgnoreCase)
                || sourceContainerName.Contains("(" + sourceCodecName + ")", StringComparison.OrdinalIgnoreCase)
                || ContainerFormat.ContainerImpliesCodec(sourceContainerName, sourceCodecName));

        var displayParts = new List<string>(capacity: 3);
        if (!string.IsNullOrEmpty(sourceCodecName) && !hideCodecName)
        {
            displayParts.Add(sourceCodecName!);
        }
        if (!hideBitsField && devBitsRaw > 0)
        {
            // Float output shows "<bits><unit> <Float>". Integer 32-bit output is labelled as
            // integer explicitly, while other depths show just "24bit" and the like. The field is
            // skipped for lossy sources or zero bits.
            string bits = isFloat
                ? $"{devBitsRaw}{bitUnit} {LocalizationService.L("Format_Float")}"
                : devBitsRaw == 32
                    ? "32" + bitUnit + " " + LocalizationService.L("Format_Int")
                    : $"{devBitsRaw}{bitUnit}";
            displayParts.Add(bits);
        }
        // The rate is always appended. For example, ALAC, 24-bit, 96000 gives "ALAC / 24bit /
        // 96kHz", with units localized.
        string rateString = FormatRateLabel(deviceRate, kHzUnit);
        displayParts.Add(rateString);
        string displayString = string.Join(" / ", displayParts);

        // ASIOリサンプル経路: レートが違うときは矢印表記 + 注記、同じときは括弧付き注記
        if (_player.Sink is AsioAudioSink asioSink
            && asioSink.IsResampleActive
            && asioSink.DriverOutputSampleRate is int driverRate)
        {
            string resampleNote = LocalizationService.L("Status_Format_Resample");
            if (driverRate != deviceRate)
            {
                string driverRateString = FormatRateLabel(driverRate, kHzUnit);
                displayString = $"{displayString} → {driverRateString} {resampleNote}";
            }
            else
            {
                displayString = $"{displayString} [{resampleNote}]";
            }
        }

        // 映像なしのときはコンテナ名を先頭に付ける
        if (!_player.HasVideo && !string.IsNullOrEmpty(sourceContainerName))
        {
            displayString = sourceContainerName + " / " + displayString;
        }
        FormatStatusItem.Content = displayString;
    }

    /// <summary>1kHz で割り切れるレートは整数、それ以外は小数1桁で表記。</summary>
    private static string FormatRateLabel(int rate, string kHzUnit)
    {
        // 48000 gives "48kHz", 44100 gives "44.1kHz" and 88200 gives "88.2kHz".
        return rate % 1000 == 0 ? $"{rate / 1000}{kHzUnit}" : $"{rate / 1000.0:0.#}{kHzUnit}";
    }

    /// <summary>動画のコンテナ/コーデック/表示寸法/フレームレートを表示。映像なし・Idle時は隠す。</summary>
    private void UpdateVideoFormatDisplay()
    {
        // The item and its separator are hidden together, so no stray separator remains.
        if (_player.State == PlaybackState.Idle || !_player.HasVideo || _player.VideoFormat is not { } videoFormat)
        {
            VideoStatusItem.Content = string.Empty;
            VideoStatusItem.Visibility = Visibility.Collapsed;
            VideoFormatSeparator.Visibility = Visibility.Collapsed;
            return;
        }

        var displayParams = new List<string>(capacity: 4);
        string videoContainerName = videoFormat.SourceContainerName;
        if (!string.IsNullOrEmpty(videoContainerName))
        {
            displayParams.Add(videoContainerName);
        }
        string videoCodecName = videoFormat.CodecName;
        if (!string.IsNullOrEmpty(videoCodecName))
        {
            displayParams.Add(videoCodecName);
        }
        // SAR補正後の表示寸法
        displayParams.Add($"{videoFormat.EffectiveDisplayWidth}×{videoFormat.EffectiveDisplayHeight}");
        // 29.97 gives "29.97", 23.976 rounds to "23.98", 25 gives "25", and 0 or a negative rate
        // adds nothing.
        string fpsString = FormatFpsLabel(videoFormat.AvgFrameRate, LocalizationService.L("Unit_Fps"));
        if (!string.IsNullOrEmpty(fpsString))
        {
            displayParams.Add(fpsString);
        }

        VideoStatusItem.Content = string.Join(" / ", displayParams);
        VideoStatusItem.Visibility = Visibility.Visible;
        VideoFormatSeparator.Visibility = Visibility.Visible;
    }

    /// <summary>小数部が非0のとき小数2桁まで、0のとき整数で表示。0以下は空文字。</summary>
    private static string FormatFpsLabel(double fps, string fpsUnit)
    {
        if (fps <= 0)
        {
            return string.Empty;
        }

        if (fps % 1 != 0)
        {
            return $"{fps:0.##}{fpsUnit}";
        }

        return $"{fps:0}{fpsUnit}";
    }

    private void UpdateTimeDisplay()
    {
        TimeSpan pos = _player.Position;
        TimeSpan dur = _player.Duration;
        TimeLabel.Text = FormatTime(pos) + " / " + FormatTime(dur);
        // Skipped while the user drags, so the thumb is not pulled from under the cursor. The flag
        // marks the programmatic assignment and is cleared in finally even if setting a value
        // throws.
        if (!_isDraggingSlider)
        {
            _isUpdatingSliderFromCode = true;
            try
            {
                // The value is clamped to the duration so it cannot exceed Maximum. With no
                // duration, the value is reset to 0 and Maximum is left unchanged.
                if (dur.TotalSeconds > 0)
                {
                    PositionSlider.Maximum = dur.TotalSeconds;
                    PositionSlider.Value = Math.Min(pos.TotalSeconds, dur.TotalSeconds);
                }
                else
                {
                    PositionSlider.Value = 0;
                }
            }
            finally
            {
                _isUpdatingSliderFromCode = false;
            }
        }
    }

    private static string FormatTime(TimeSpan t)
    {
        // Negative times display as zero.
        if (t < TimeSpan.Zero)
        {
            t = TimeSpan.Zero;
        }

        // 例 01:42 / 1:01:42
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}"
            : $"{t.Minutes:D2}:{t.Seconds:D2}";
    }
}
