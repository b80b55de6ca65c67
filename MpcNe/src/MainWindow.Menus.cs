/*
 * Menu command handlers for the main window. They open files, folders, URLs, external playlists
 * and disc folders, save the paused video frame, close media, and show the settings, key-binding
 * and about dialogs. Each open path first offers list-like input to TryHandleExternalListAsync or
 * TryHandleUrlPlaylistAsync, and falls through to opening a single item only when those return
 * false. A single open calls _player.OpenAsync, clears the playlist's current marker, applies the
 * initial display and plays. Open failures go to the output fallback handler when an output item
 * is selected, and errors are shown in localized message boxes and written to AsioDiagnosticLog.
 */
using System;
using System.Globalization;
using System.IO;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Playlist;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MpcNe;

public partial class MainWindow : Window
{
    private void OnSaveFrameClick(object sender, RoutedEventArgs e)
    {
        // Saving is allowed only for video that is paused, so the captured frame is the one held
        // on screen. In any other state the command does nothing and shows no message.
        if (!_player.HasVideo || _player.State != PlaybackState.Paused)
        {
            return;
        }

        byte[] frameBgra;
        int width, height, stride;
        try
        {
            // The frame is captured before the save dialog opens, so the image written is the one
            // shown when the command was chosen. A false result, an empty buffer or a non-positive
            // dimension all count as "no frame" and give the same warning.
            if (!_videoRenderer.TryCaptureCurrentFrame(out frameBgra, out width, out height, out stride)
                || frameBgra.Length == 0 || width <= 0 || height <= 0)
            {
                MessageBox.Show(
                    this,
                    LocalizationService.L("SaveFrame_Error_NoFrame"),
                    LocalizationService.L("SaveFrame_Error_Title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }
        catch (Exception ex)
        {
            // A throwing capture is logged and then reported with the same no-frame warning as a
            // failed capture, so the user sees one message for both.
            AsioDiagnosticLog.Line($"[SaveFrame] capture threw: {ex.GetType().Name}: {ex.Message}");
            MessageBox.Show(
                this,
                LocalizationService.L("SaveFrame_Error_NoFrame"),
                LocalizationService.L("SaveFrame_Error_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The filter lists PNG first and then a JPEG entry that matches both JPEG extensions.
        // DefaultExt and AddExtension add the PNG extension when the user types a name without
        // one.
        var dlg = new SaveFileDialog
        {
            Title = LocalizationService.L("SaveFrame_Dialog_Title"),
            FileName = BuildSaveFrameInitialFileName(),
            Filter =
                $"{LocalizationService.L("SaveFrame_Filter_Png")} (*{SaveFrameExtensionPng})|*{SaveFrameExtensionPng}" +
                $"|{LocalizationService.L("SaveFrame_Filter_Jpeg")} (*{SaveFrameExtensionJpg};*{SaveFrameExtensionJpeg})|*{SaveFrameExtensionJpg};*{SaveFrameExtensionJpeg}",
            DefaultExt = SaveFrameExtensionPng,
            AddExtension = true
        };

        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The current rotation is passed along so the saved image matches the rotated picture
            // on screen, not the raw decoder orientation.
            SaveBgraFrameToFile(frameBgra, width, height, stride, _videoRotationDegrees, dlg.FileName);
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[SaveFrame] failed: {ex.GetType().Name}: {ex.Message}");
            MessageBox.Show(
                this,
                LocalizationService.L("SaveFrame_Error_SaveFailed") + ex.Message,
                LocalizationService.L("SaveFrame_Error_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Builds a default name from the current file name and playback position. For example,
    /// "Movie.mkv" at 1:02:03.045 gives "Movie_01h02m03s045" followed by the PNG extension.
    /// </summary>
    private string BuildSaveFrameInitialFileName()
    {
        string baseName;
        var path = _player.CurrentPath;
        if (path is not null && !string.IsNullOrEmpty(path))
        {
            try
            {
                // GetFileNameWithoutExtension can throw on malformed paths, and an empty result is
                // possible, so both fall back to the default base name.
                baseName = Path.GetFileNameWithoutExtension(path);
            }
            catch
            {
                baseName = SaveFrameDefaultBaseName;
            }

            if (string.IsNullOrEmpty(baseName))
            {
                baseName = SaveFrameDefaultBaseName;
            }
        }
        else
        {
            baseName = SaveFrameDefaultBaseName;
        }

        var pos = _player.Position;
        // Hours come from (int)TotalHours, so positions past a day keep counting (25 hours gives
        // "25h") instead of wrapping. The invariant culture keeps the digits fixed whatever the UI
        // locale is.
        var ts = string.Create(CultureInfo.InvariantCulture, $"{(int)pos.TotalHours:D2}h{pos.Minutes:D2}m{pos.Seconds:D2}s{pos.Milliseconds:D3}");
        // Every character that is invalid in a file name is replaced with '_'. This matters for
        // URL sources, where the "file name" part of the path can contain such characters.
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            baseName = baseName.Replace(c, '_');
        }

        return baseName + "_" + ts + SaveFrameExtensionPng;
    }

    /// <summary>
    /// Wraps the raw BGRA buffer in a 96-dpi Bgra32 bitmap and rotates it when needed. It then
    /// encodes the bitmap by file extension and writes it, overwriting any existing file. The
    /// stride must describe the buffer's row layout, or BitmapSource.Create rejects the buffer.
    /// </summary>
    private static void SaveBgraFrameToFile(
        byte[] bgra,
        int width,
        int height,
        int stride,
        int rotationDegrees,
        string path)
    {
        BitmapSource bmp = BitmapSource.Create(
            width,
            height,
            96,
            96,
            PixelFormats.Bgra32,
            null,
            bgra,
            stride);

        if (rotationDegrees != 0)
        {
            // Rotation is applied only when it is non-zero. With 90 or 270 degrees the saved image
            // has width and height swapped compared with the captured buffer.
            bmp = new TransformedBitmap(
                bmp,
                new RotateTransform(rotationDegrees));
        }

        BitmapEncoder encoder;
        // The extension is lowercased first, so ".JPG" and ".Jpeg" also pick the JPEG encoder. Any
        // other extension, including none, is written as PNG.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is SaveFrameExtensionJpg or SaveFrameExtensionJpeg)
        {
            encoder = new JpegBitmapEncoder
            {
                QualityLevel = SaveFrameJpegQuality
            };
        }
        else
        {
            encoder = new PngBitmapEncoder();
        }

        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        encoder.Save(fs);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        CloseCurrentMedia();
    }

    /// <summary>
    /// Stops playback and resets the UI to the idle cover-art screen.
    /// </summary>
    private void CloseCurrentMedia()
    {
        // Closing when nothing is open is a no-op, so the command can be used freely without
        // resetting the UI twice.
        if (_player.State == PlaybackState.Closed)
        {
            return;
        }

        // The player is closed first, and then the UI is reset: the playlist marker is cleared,
        // rotation is reset, the default cover art is shown and the renderer host is hidden so the
        // cover image is visible.
        _player.Close();
        _playlistViewModel.ClearCurrentMarker();
        ResetVideoRotation();
        VideoImage.Source = s_defaultCoverArt.Value;
        VideoImage.Visibility = Visibility.Visible;
        var host = _videoRenderer.HostElement;
        if (host is not null)
        {
            host.Visibility = Visibility.Collapsed;
        }
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        new AboutWindow(_settings) { Owner = this }.ShowDialog();
    }

    private void OnReadMeClick(object sender, RoutedEventArgs e)
    {
        // Opens the read-me page with the shell's default handler. This call has no try/catch,
        // unlike the default-apps command below.
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://player-docs.example/software/MPC-NE_ReadMe.html",
            UseShellExecute = true
        });
    }

    private async void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var dlg = new SettingsWindow(_settings) { Owner = this };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // A reopen happens only while playing and only when the sink reports that the new settings
        // need reinitialisation. Paused or stopped media picks up the settings the next time it is
        // opened.
        if (_player.State == PlaybackState.Playing && _player.Sink.RequiresReinitForCurrentSettings)
        {
            // Reopening with resumePlayback: true brings playback back after the output is rebuilt
            // for the changed settings.
            await ReopenCurrentForSettingsAsync(resumePlayback: true);
        }
    }

    private void OnKeyBindingsClick(object sender, RoutedEventArgs e)
    {
        var dlg = new KeyBindingsWindow(_settings) { Owner = this };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        // Both calls run only after the dialog is confirmed. Cancelling leaves the current
        // bindings and global hotkeys untouched.
        ReloadKeyBindings();
        ApplyGlobalHotkeys();
    }

    private void OnDefaultAppsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The ms-settings URI opens the Windows default-apps page through the shell.
            Process.Start(new ProcessStartInfo
            {
                FileName = "ms-settings:defaultapps",
                UseShellExecute = true
            });
        }
        catch
        {
            // The Settings app could not be launched — silently ignore
            // rather than crashing.
        }
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = LocalizationService.L("Menu_File_OpenFolder_DialogTitle"),
            Multiselect = false
        };

        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        // The chosen folder takes the same path as a folder dropped onto the window.
        HandleFolderDrop(dlg.FolderName);
    }

    private void OnOpenMusicFolderClick(object sender, RoutedEventArgs e)
    {
        var chosen = PickFolderUnderConfiguredRoot(
            _settings.MusicFolderPath,
            "Menu_File_MusicFolderNotConfigured_Message",
            "Menu_File_OpenMusicFolder_DialogTitle");
        if (chosen is null)
        {
            return;
        }

        // Music folders load with no playlist title and with shuffle turned on from the start.
        LoadFolderAsPlaylist(chosen, null, initialShuffleOn: true);
    }

    private void OnOpenVideoFolderClick(object sender, RoutedEventArgs e)
    {
        var chosen = PickFolderUnderConfiguredRoot(
            _settings.VideoFolderPath,
            "Menu_File_VideoFolderNotConfigured_Message",
            "Menu_File_OpenVideoFolder_DialogTitle");
        if (chosen is null)
        {
            return;
        }

        // Trailing separators are trimmed before taking the last segment. Without that, a path
        // such as "D:\Videos\Show\" would give an empty default title instead of "Show".
        var defaultTitle = Path.GetFileName(chosen.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var prompt = new PromptDialog(
            LocalizationService.L("Menu_File_OpenVideoFolder_PromptTitle"),
            LocalizationService.L("Menu_File_OpenVideoFolder_PromptMessage"),
            defaultTitle)
        {
            Owner = this
        };
        if (prompt.ShowDialog() != true)
        {
            return;
        }

        // A title that is empty or only whitespace after trimming cancels the load, just as
        // cancelling the prompt does.
        var title = prompt.InputValue?.Trim();
        if (string.IsNullOrEmpty(title))
        {
            return;
        }

        // Video folders keep their order: shuffle starts off, and the playlist gets the title the
        // user entered.
        LoadFolderAsPlaylist(chosen, title, initialShuffleOn: false);
    }

    /// <summary>
    /// Shared "configured root or error" + open-folder-dialog flow used by the
    /// Music / Video folder menu items. Returns the chosen folder path, or
    /// <c>null</c> if the flow short-circuited or the user cancelled.
    /// </summary>
    private string PickFolderUnderConfiguredRoot(string configuredRoot, string notConfiguredMessageKey, string dialogTitleKey)
    {
        // A missing or whitespace-only root stops the flow with an informational message. No
        // dialog is shown and null is returned.
        if (string.IsNullOrWhiteSpace(configuredRoot))
        {
            MessageBox.Show(
                this,
                LocalizationService.L(notConfiguredMessageKey),
                LocalizationService.L("Menu_File_FolderNotConfigured_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return null;
        }

        var dlg = new OpenFolderDialog
        {
            Title = LocalizationService.L(dialogTitleKey),
            Multiselect = false
        };
        // The configured root is used only as a starting point, and only when it exists on disk.
        // Otherwise the dialog opens at its own default location.
        if (Directory.Exists(configuredRoot))
        {
            dlg.InitialDirectory = configuredRoot;
        }

        return dlg.ShowDialog(this) == true ? dlg.FolderName : null;
    }

    private void OnOpenUserDataFolderClick(object sender, RoutedEventArgs e)
    {
        // Ensure the folder exists before handing it to Explorer so the
        // user always lands somewhere (also on a fresh install where the
        // app has never written anything).
        Directory.CreateDirectory(AppSettings.AppDataDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = AppSettings.AppDataDirectory,
            UseShellExecute = true
        });
    }

    private async Task<bool> TryHandleExternalListAsync(string path)
    {
        // The .m3u8 check runs first, and the DVD check runs only when it returns false. A true
        // result means the path was handled (even if only with an error message), so the caller
        // must not also open it as media.
        return await TryHandleExternalPlaylistAsync(path) || TryHandleDvdDisc(path);
    }

    private bool TryHandleDvdDisc(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        // An empty list means the path is not a recognised disc layout, and control returns to the
        // caller's normal open path.
        var titleSets = DvdVobSet.ResolveDiscTitleSetIfoPaths(path);
        if (titleSets.Count == 0)
        {
            return false;
        }

        ApplyKindFromContent(titleSets);
        // Each title-set IFO path becomes one playlist item with no title. The list is then
        // detached from any saved playlist association.
        ApplyLoadedEntriesToPlaylist(titleSets.Select(p => new PlaylistItem(p, null)).ToList());
        ClearSavedPlaylistAssociation();
        return true;
    }

    private Task<bool> TryHandleExternalPlaylistAsync(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return Task.FromResult(false);
        }

        // Only the .m3u8 extension is handled, compared without case, so ".M3U8" matches but
        // ".m3u" does not. The work is synchronous, and the result is wrapped in a completed task.
        if (!string.Equals(
            Path.GetExtension(path),
            ".m3u8",
            StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(false);
        }

        var entries = PlaylistStore.LoadFromFile(path);
        if (entries.Count == 0)
        {
            // An empty playlist still returns true after the error. This stops the caller from
            // trying to open the .m3u8 file itself as media.
            ShowLoadEmptyError();
            return Task.FromResult(true);
        }

        ApplyKindFromContent(entries.Select(le => le.Path));
        ApplyLoadedEntriesToPlaylist(entries);
        ClearSavedPlaylistAssociation();
        return Task.FromResult(true);
    }

    private async Task<bool> TryHandleUrlPlaylistAsync(string url)
    {
        // Returning false for URLs that are not playlist-only lets OnOpenUrlClick play them as a
        // single stream.
        if (!SupportedUrlHosts.IsPlaylistOnlyUrl(url))
        {
            return false;
        }

        // A second request while an enumeration is still running returns true and is ignored. The
        // flag is cleared in finally, so a throwing or cancelled enumeration cannot leave it
        // stuck.
        if (_urlPlaylistEnumerationInFlight)
        {
            // Drop the request silently — the previous enumeration has not
            // finished yet.
            return true;
        }

        _urlPlaylistEnumerationInFlight = true;
        try
        {
            return await HandleUrlPlaylistCoreAsync(url);
        }
        finally
        {
            _urlPlaylistEnumerationInFlight = false;
        }
    }

    private async Task<bool> HandleUrlPlaylistCoreAsync(string url)
    {
        // Every branch below returns true, including the error branches, so a playlist URL never
        // falls through to single-stream playback.
        if (SupportedUrlHosts.IsLoginRequiredPlaylistUrl(url))
        {
            AsioDiagnosticLog.Line($"[DiagOpenUrl] login-required playlist rejected: {url}");
            MessageBox.Show(
                this,
                LocalizationService.L("Error_UrlPlaylistLoginRequired"),
                LocalizationService.L("Error_OpenUrlTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return true;
        }

        using var cts = new CancellationTokenSource();
        YtdlpPlaylistResult result;
        try
        {
            result = await YtdlpResolver.ResolvePlaylistEntriesAsync(url, cts.Token);
        }
        catch (FileNotFoundException)
        {
            MessageBox.Show(
                this,
                LocalizationService.L("Error_YtdlpNotFound"),
                LocalizationService.L("Error_OpenUrlTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return true;
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[DiagOpenUrl] playlist enumeration failed for {url}: {ex.Message}");
            MessageBox.Show(
                this,
                LocalizationService.L("Error_UrlResolveFailed") + " " + ex.Message,
                LocalizationService.L("Error_OpenUrlTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return true;
        }

        if (result.Entries.Count == 0)
        {
            AsioDiagnosticLog.Line($"[DiagOpenUrl] playlist enumeration returned 0 entries for {url}");
            MessageBox.Show(
                this,
                LocalizationService.L("Error_UrlPlaylistEmpty"),
                LocalizationService.L("Error_OpenUrlTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return true;
        }

        AsioDiagnosticLog.Line($"[DiagOpenUrl] playlist '{result.Title}' expanded: {result.Entries.Count}/{result.TotalCount} entries");
        // Each entry keeps its URL as the path and its title as the display title. The playlist
        // kind is chosen from these paths before they are loaded.
        var items = result.Entries.Select(entry => new PlaylistItem(entry.Url, entry.Title)).ToList();
        ApplyKindFromContent(items.Select(item => item.Path));
        ApplyLoadedEntriesToPlaylist(items);
        ClearSavedPlaylistAssociation();

        // When the resolver returned fewer entries than the playlist holds, the list is loaded
        // anyway and the user is told about the cap. For example, 200 of 350 entries gives a
        // message with 200 and 350.
        if (result.TotalCount > result.Entries.Count)
        {
            MessageBox.Show(
                this,
                string.Format(LocalizationService.L("Playlist_UrlCappedFormat"), result.Entries.Count, result.TotalCount),
                LocalizationService.L("OpenUrl_Title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        return true;
    }

    /// <summary>
    /// Walks the InnerException chain, so a binding failure wrapped in other exceptions is still
    /// found. A DllNotFoundException at any depth matches. A NotSupportedException matches only
    /// when its Source or stack trace points at FFmpeg.AutoGen.
    /// </summary>
    private static bool IsFFmpegBindingFailure(Exception ex)
    {
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is DllNotFoundException)
            {
                return true;
            }

            if (cur is NotSupportedException
                && (string.Equals(cur.Source, "FFmpeg.AutoGen", StringComparison.Ordinal)
                    || (cur.StackTrace?.Contains("FFmpeg.AutoGen.") ?? false)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reports whether a NoAudioStreamException appears anywhere in the exception or its chain of
    /// inner exceptions.
    /// </summary>
    private static bool IsNoAudioStreamFailure(Exception ex)
    {
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is NoAudioStreamException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reports whether a MediaSourceOpenException appears anywhere in the exception chain, using
    /// the same walk as the helpers above.
    /// </summary>
    private static bool IsMediaSourceOpenFailure(Exception ex)
    {
        for (var cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is MediaSourceOpenException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pre-flight existence check used by the open paths. Logs how long the
    /// File.Exists call took together with the source location, and shows an
    /// error when the file is missing.
    /// </summary>
    private bool EnsureLocalFileExists(string path, string diagContext)
    {
        var sw = Stopwatch.StartNew();
        var exists = File.Exists(path);
        // The log line records how long the check took (in milliseconds, one decimal), its result
        // and a description of the source location. It is written whether or not the file exists.
        AsioDiagnosticLog.Line(
            $"[DiagFileExists] context={diagContext} took={sw.Elapsed.TotalMilliseconds:F1}ms "
            + $"exists={exists} location={FFmpegInitializer.DescribeSourceLocation(path)}");

        if (exists)
        {
            return true;
        }

        // A missing file is logged under the caller's context tag and shown with the path on its
        // own line. The caller then stops its open.
        AsioDiagnosticLog.Line($"[{diagContext}] file not found: {path}");
        MessageBox.Show(
            this,
            LocalizationService.L("Error_FileNotFound") + "\n" + path,
            LocalizationService.L("Error_OpenFileTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        return false;
    }

    /// <summary>
    /// Handles a path forwarded by external-instance activation, going down
    /// the same open-and-fallback paths as OnOpenClick.
    /// </summary>
    public async Task OpenFromExternalAsync(string path)
    {
        // The window is raised before any validation, so even an empty or missing path brings the
        // running instance forward.
        BringToFront();

        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // Existence is checked before the list handlers run, so a missing .m3u8 or disc path gives
        // the file-not-found message instead of an empty-list error.
        if (!EnsureLocalFileExists(path, "DiagSingleInstance"))
        {
            return;
        }

        if (await TryHandleExternalListAsync(path))
        {
            return;
        }

        try
        {
            // Opening clears the playlist marker, because the file is played on its own rather
            // than as a playlist entry.
            await _player.OpenAsync(path);
            _playlistViewModel.ClearCurrentMarker();
            ApplyInitialDisplay();
            _player.Play();
        }
        catch (Exception ex)
        {
            if (_currentOutputItem is not null)
            {
                // Display state is reset only when the fallback handler reports success. Otherwise
                // the handler's own error reporting stands.
                if (await HandleOutputFailureAndFallbackAsync(_currentOutputItem, ex, path, true, null, null))
                {
                    _playlistViewModel.ClearCurrentMarker();
                    ApplyInitialDisplay();
                }
            }
            else
            {
                // Without a selected output item no fallback is possible, so the full exception is
                // logged and a generic open error is shown.
                AsioDiagnosticLog.Line($"[open failure] no current output item: {ex}");
                MessageBox.Show(
                    this,
                    LocalizationService.L("Error_OpenFailed"),
                    LocalizationService.L("Error_OutputTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    private void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();

        // Setting Topmost to true and then restoring its old value lifts the window above others
        // without leaving it pinned on top.
        var prevTopmost = Topmost;
        Topmost = true;
        Topmost = prevTopmost;
    }

    private async void OnOpenClick(object sender, RoutedEventArgs e)
    {
        var audioPattern = SupportedAudioFormats.FilterPattern;
        var videoPattern = SupportedVideoFormats.FilterPattern;
        // The filter has four entries: all media (audio and video patterns joined with ';'), audio
        // only, video only, and all files.
        var filter =
            $"{LocalizationService.L("Dialog_FilterMediaFiles")}|{audioPattern};{videoPattern}" +
            $"|{LocalizationService.L("Dialog_FilterAudioFiles")}|{audioPattern}" +
            $"|{LocalizationService.L("Dialog_FilterVideoFiles")}|{videoPattern}" +
            $"|{LocalizationService.L("Dialog_FilterAllFiles")}|*.*";

        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.L("Dialog_OpenMediaTitle"),
            Filter = filter
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The chosen file is first offered to the playlist and disc handlers. Only when neither
        // claims it is it opened as a single media file.
        if (await TryHandleExternalListAsync(dialog.FileName))
        {
            return;
        }

        try
        {
            await _player.OpenAsync(dialog.FileName);
            _playlistViewModel.ClearCurrentMarker();
            ApplyInitialDisplay();
            _player.Play();
        }
        catch (Exception ex)
        {
            if (_currentOutputItem is not null)
            {
                if (await HandleOutputFailureAndFallbackAsync(_currentOutputItem, ex, dialog.FileName, true, null, null))
                {
                    _playlistViewModel.ClearCurrentMarker();
                    ApplyInitialDisplay();
                }
            }
            else
            {
                AsioDiagnosticLog.Line($"[open failure] no current output item: {ex}");
                MessageBox.Show(
                    this,
                    LocalizationService.L("Error_OpenFailed"),
                    LocalizationService.L("Error_OutputTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    private async void OnOpenUrlClick(object sender, RoutedEventArgs e)
    {
        // The prompt is pre-filled with a URL from the clipboard when one is available, and is
        // otherwise empty.
        var prompt = new PromptDialog(
            LocalizationService.L("OpenUrl_Title"),
            LocalizationService.L("OpenUrl_Message"),
            TryGetClipboardUrl() ?? string.Empty)
        {
            Owner = this
        };

        if (prompt.ShowDialog() != true)
        {
            return;
        }

        var url = prompt.InputValue.Trim();
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        // Hosts that are not supported are refused with an informational message before any
        // playlist or stream resolution starts.
        if (!SupportedUrlHosts.IsSupported(url))
        {
            MessageBox.Show(
                this,
                LocalizationService.L("Error_UrlOnlyYouTubeSupported"),
                LocalizationService.L("Error_OpenUrlTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (await TryHandleUrlPlaylistAsync(url))
        {
            return;
        }

        // A URL that is not a playlist is played as a single stream, with no title supplied up
        // front.
        await PlayUrlAsync(url, null);
    }
}
