/*
 * Drives the playback side of the main window: the volume on-screen display, entering and leaving
 * full screen, reactions to player events, chapter markers over the position slider, cover art for
 * audio-only media, slider seeking, and drag-and-drop of URLs, playlists, folders and files.
 * Player event handlers queue their UI work through Dispatcher.BeginInvoke rather than touching
 * controls directly. The slider, the chapter markers and the seek handlers share the
 * _isDraggingSlider and _isUpdatingSliderFromCode flags, which decide whether a slider value
 * change turns into a seek. The drift fields are shared by the position timer, the seek handler
 * and media-open.
 */
using System.IO;
using System.Windows;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Playlist;
using WpfRotateTransform = System.Windows.Media.RotateTransform;
using WpfTransform = System.Windows.Media.Transform;

namespace MpcNe;

public partial class MainWindow : Window
{
    /// <summary>
    /// Volume is taken as a 0..1 fraction, so 0.456 shows as 46%. Math.Round rounds half to even,
    /// so 0.125 gives 12.5 and shows as 12%.
    /// </summary>
    private void ShowVolumeOsd(double volume)
    {
        var pct = (int)Math.Round(volume * 100.0);
        VolumeOsdText.Text = $"{pct}%";

        // Cancel any in-flight fade animation so the OSD snaps back to opaque instantly.
        VolumeOsd.BeginAnimation(OpacityProperty, null);
        // An animated value outranks a local value in WPF, so this assignment only takes effect
        // because the animation was removed just before.
        VolumeOsd.Opacity = 1.0;
        VolumeOsdPopup.IsOpen = true;

        // Hold ~1.2s, then fade out over 0.3s. The fade also clears the popup so it
        // doesn't intercept mouse events after it's gone.
        _volumeOsdTimer?.Stop();
        // Stopping the old timer and creating a new one makes each call restart the 1.2 s hold, so
        // rapid volume changes keep the OSD up and do not stack ticks.
        _volumeOsdTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1200),
        };
        _volumeOsdTimer.Tick += (_, _) =>
        {
            // The timer is stopped on its first tick, so the fade starts once per show.
            _volumeOsdTimer.Stop();
            var fade = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(300),
            };
            fade.Completed += (_, _) => VolumeOsdPopup.IsOpen = false;
            VolumeOsd.BeginAnimation(OpacityProperty, fade);
        };
        _volumeOsdTimer.Start();
    }

    // Enter: snapshot the pre-FS layout and hide the playlist pane so video
    // gets the full width; Exit restores the chrome and bounds.
    private void ToggleFullScreen()
    {
        // IsFullScreen picks the direction, so calling this twice returns the window to where it
        // started.
        if (IsFullScreen) RestoreFromFullScreen();
        else EnterFullScreen();
    }

    private void EnterFullScreen()
    {
        // Snapshot before full screen is applied so the captured bounds
        // reflect what the user saw pre-FS.
        SnapshotPreFullScreen();
        // ApplyFullScreen runs only after SnapshotPreFullScreen, so the saved bounds and state are
        // the ones from before full screen.
        ApplyFullScreen();
    }

    private void SnapshotPreFullScreen()
    {
        // The pane width is saved to settings while the pane is still shown, before the layout
        // change further down hides it.
        if (IsPlaylistPaneShown)
            _settings.PlaylistPaneWidth = EffectivePlaylistPaneWidth();

        // Left/Top/Width/Height describe the maximized or minimized geometry when the window is
        // not Normal, so RestoreBounds is used to get the normal rectangle.
        _preFullScreenBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        _preFullScreenState = WindowState;

        if (IsPlaylistPaneShown)
        {
            // The flag marks that full screen, not the user, hid the pane. RestoreFromFullScreen
            // reopens the pane only when this flag is set, and it is set before the layout and
            // menu checks are refreshed.
            _playlistPaneHiddenForFullScreen = true;
            ApplyPlaylistPaneLayout();
            UpdatePlaylistMenuChecks();
        }
    }

    private void RestoreFromFullScreen()
    {
        // Border, chrome and Topmost go back to their normal values, with Topmost taken from the
        // AlwaysOnTop setting.
        WindowStyle = WindowStyle.SingleBorderWindow;
        SetChromeVisibility(true);
        Topmost = _settings.AlwaysOnTop;

        if (_playlistPaneHiddenForFullScreen)
        {
            _playlistPaneHiddenForFullScreen = false;
            ApplyPlaylistPaneLayout();
            UpdatePlaylistMenuChecks();
        }

        // Restore the normal bounds first, then re-maximize if that was the
        // state before full screen.
        WindowState = WindowState.Normal;
        // These bounds are applied while the state is Normal, so they become the window's restore
        // rectangle. Re-maximizing afterwards means a later un-maximize returns to the bounds from
        // before full screen.
        Left = _preFullScreenBounds.Left;
        Top = _preFullScreenBounds.Top;
        Width = _preFullScreenBounds.Width;
        Height = _preFullScreenBounds.Height;
        if (_preFullScreenState == WindowState.Maximized)
            WindowState = WindowState.Maximized;
    }

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        StopPlaybackAndShowIdle();
    }

    private void StopPlaybackAndShowIdle()
    {
        // Only the player is stopped here; no UI is changed directly.
        _player.Stop();
    }

    private void OnPlayerStateChanged(object sender, PlaybackState state)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Playing with video blocks both display sleep and system sleep. Playing audio only
            // blocks system sleep. Any other state clears the suppression.
            IdleSuppressor.Apply(state != PlaybackState.Playing
                ? IdleSuppression.None
                : _player.HasVideo ? IdleSuppression.DisplayAndSleep : IdleSuppression.Sleep);
            UpdateStateDisplay();
        }));
    }

    private void OnVideoBitmapChanged(object sender, System.Windows.Media.ImageSource bitmap)
    {
        // Logged on the calling thread before the bitmap is handed to the UI thread.
        AsioDiagnosticLog.Line(
            $"[DiagCoverArt-Bitmap] OnVideoBitmapChanged bitmap={(bitmap == null ? "<null>" : "<set>")} " +
            $"HasVideo={_player.HasVideo} CoverArt={(_player.CoverArtBytes == null ? "no" : "yes")}");
        Dispatcher.BeginInvoke(new Action(() => VideoImage.Source = bitmap));
    }

    private void OnVideoRotationChanged(object sender, int rotationDegrees)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The angle is recorded even when the renderer's host element does the rotating.
            _videoRotationDegrees = rotationDegrees;
            // A renderer with its own host element applies the rotation itself.
            if (_videoRenderer.HostElement != null)
                return;
            // A LayoutTransform, unlike a RenderTransform, makes layout measure the rotated size,
            // so at 90° the image's width and height swap in the layout. An angle of 0 uses
            // Identity instead of a no-op rotation.
            VideoImage.LayoutTransform = rotationDegrees == 0
                ? WpfTransform.Identity
                : new WpfRotateTransform(rotationDegrees);
            AsioDiagnosticLog.Line($"[MainWindow] VideoImage.LayoutTransform ← RotateTransform({rotationDegrees}deg)");
        }));
    }

    private void ResetVideoRotation()
    {
        _videoRotationDegrees = 0;
        // Used for audio-only media, so cover art is never drawn with a rotation left over from a
        // previous video.
        VideoImage.LayoutTransform = WpfTransform.Identity;
    }

    private void OnPlayerSeeked(object sender, EventArgs e)
    {
        // A seek jumps the output position, so the drift baseline is dropped and the next playing
        // tick starts a new measurement instead of logging the jump as drift.
        _driftClock0 = null;
    }

    private void OnPlayerMediaOpened(object sender, EventArgs e)
    {
        _driftStopwatch.Reset();
        _driftClock0 = null;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // While the player still reports Loading, none of the UI below is updated.
            if (_player.State == PlaybackState.Loading)
                return;

            // Changing Maximum can coerce Value and raise ValueChanged. The flag makes
            // OnSliderValueChanged ignore that change instead of seeking. A zero or unknown
            // duration gives a maximum of 1.0, so the range is never empty.
            _isUpdatingSliderFromCode = true;
            try
            {
                PositionSlider.Maximum = _player.Duration.TotalSeconds > 0 ? _player.Duration.TotalSeconds : 1.0;
            }
            finally
            {
                _isUpdatingSliderFromCode = false;
            }

            // Undecodable or missing cover art bytes give null.
            var coverArt = TryDecodeCoverArt(_player.CoverArtBytes);
            var audioOnly = !_player.HasVideo;
            VideoArea.Visibility = Visibility.Visible;

            var host = _videoRenderer.HostElement;
            // With a separate host element, the host shows video frames and VideoImage is only
            // visible for audio-only media, where it shows the cover art.
            if (host != null)
            {
                host.Visibility = _player.HasVideo ? Visibility.Visible : Visibility.Collapsed;
                VideoImage.Visibility = _player.HasVideo ? Visibility.Collapsed : Visibility.Visible;
            }

            if (audioOnly)
            {
                ResetVideoRotation();
                if (coverArt != null)
                {
                    AsioDiagnosticLog.Line($"[DiagCoverArt-Display] setting VideoImage.Source to cover art {coverArt.PixelWidth}x{coverArt.PixelHeight}");
                    VideoImage.Source = coverArt;
                }
                else
                {
                    // When the file has no usable embedded cover art, the shared default image is
                    // shown instead.
                    VideoImage.Source = s_defaultCoverArt.Value;
                }
            }
            else
            {
                // For video, frames arrive through OnVideoBitmapChanged, and clearing the source
                // keeps cover art from the previous file from showing meanwhile.
                VideoImage.Source = null;
            }

            UpdateTimeDisplay();
            UpdateOutputDisplay();
            RefreshChapterMarkers();

            if (_pendingPlaylistAutoFit)
            {
                // Records media-open as one of the inputs TryApplyPlaylistAutoFit checks before it
                // fits the playlist pane.
                _autoFitGotMediaOpened = true;
                TryApplyPlaylistAutoFit();
            }
        }));
    }

    // Each chapter gets a wide transparent hit target (tooltip, click/drag) plus
    // a thin visible marker on top of it.
    private void RefreshChapterMarkers()
    {
        if (ChapterMarkerCanvas == null)
            return;

        // Old markers are cleared first, so markers never pile up and none are left from the
        // previous file when the new one has no chapters.
        ChapterMarkerCanvas.Children.Clear();
        var chapters = _player.Chapters;
        if (chapters.Count == 0)
            return;

        var duration = _player.Duration.TotalSeconds;
        if (duration <= 0)
            return;

        var canvasWidth = ChapterMarkerCanvas.ActualWidth;
        var canvasHeight = ChapterMarkerCanvas.ActualHeight;
        // Before layout the canvas has zero size; OnChapterMarkerCanvasSizeChanged rebuilds the
        // markers once it is sized.
        if (canvasWidth <= 0 || canvasHeight <= 0)
            return;

        var resources = System.Windows.Application.Current.Resources;
        var markerWidth = (double)resources["Transport_ChapterMarkerWidth"];
        var hitWidth = (double)resources["Transport_ChapterMarkerHitWidth"];
        var topMargin = (double)resources["Transport_ChapterMarkerTopMargin"];
        var bottomMargin = (double)resources["Transport_ChapterMarkerBottomMargin"];
        // A 20 px canvas with margins of 4 and 2 gives 14 px markers. If the margins use up the
        // whole height, nothing is drawn.
        var markerHeight = canvasHeight - topMargin - bottomMargin;
        if (markerHeight <= 0)
            return;

        var markerBrush = (System.Windows.Media.Brush)resources["Transport_ChapterMarkerBrush"];
        var hitBrush = System.Windows.Media.Brushes.Transparent;
        var (trackLeft, trackWidth) = GetSliderEffectiveRange();

        foreach (var chapter in chapters)
        {
            var start = chapter.Start.TotalSeconds;
            // Chapters starting before 0 or after the end of the media have no place on the track
            // and are skipped.
            if (start < 0 || start > duration)
                continue;

            // With trackLeft 8, trackWidth 400, a start of 30 s and a duration of 120 s, x = 8 +
            // 0.25 × 400 = 108.
            var x = trackLeft + start / duration * trackWidth;

            var hit = new System.Windows.Shapes.Rectangle
            {
                Width = hitWidth,
                Height = markerHeight,
                Fill = hitBrush,
                ToolTip = FormatChapterToolTip(chapter),
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = chapter,
            };
            // The Tag set above holds the chapter, so the mouse handlers can tell which chapter
            // was pressed.
            hit.MouseLeftButtonDown += OnChapterMarkerMouseDown;
            hit.MouseMove += OnChapterMarkerMouseMove;
            hit.MouseLeftButtonUp += OnChapterMarkerMouseUp;
            hit.LostMouseCapture += OnChapterMarkerLostMouseCapture;
            // Both rectangles are centred on x. The hit target is added first, so the visible
            // marker is drawn on top. The marker is not hit-test visible, so clicks on it reach
            // the hit target.
            System.Windows.Controls.Canvas.SetLeft(hit, x - hitWidth / 2);
            System.Windows.Controls.Canvas.SetTop(hit, topMargin);
            ChapterMarkerCanvas.Children.Add(hit);

            var marker = new System.Windows.Shapes.Rectangle
            {
                Width = markerWidth,
                Height = markerHeight,
                Fill = markerBrush,
                IsHitTestVisible = false,
            };
            System.Windows.Controls.Canvas.SetLeft(marker, x - markerWidth / 2);
            System.Windows.Controls.Canvas.SetTop(marker, topMargin);
            ChapterMarkerCanvas.Children.Add(marker);
        }
    }

    // The thumb centre travels from track.Left + thumb/2 over track.Width - thumb;
    // falls back to the whole canvas width when the template isn't realised yet.
    private (double Left, double Width) GetSliderEffectiveRange()
    {
        var left = 0.0;
        var width = ChapterMarkerCanvas.ActualWidth;
        // The Track is looked up by its template part name. It is null when the template is not
        // applied yet or has no such part.
        var track = PositionSlider.Template?.FindName("PART_Track", PositionSlider) as System.Windows.Controls.Primitives.Track;
        if (track != null && track.ActualWidth > 0 && track.Thumb != null && track.Thumb.ActualWidth > 0)
        {
            // The track origin is turned into canvas coordinates, so the markers line up with the
            // thumb even when the canvas and the slider are offset from each other.
            var origin = track.TranslatePoint(new System.Windows.Point(0, 0), ChapterMarkerCanvas);
            var thumbWidth = track.Thumb.ActualWidth;
            // With a 416 px track and a 16 px thumb, usable is 400 and left is origin.X + 8. These
            // are the first and last positions of the thumb centre.
            var usable = track.ActualWidth - thumbWidth;
            if (usable > 0)
            {
                left = origin.X + thumbWidth / 2;
                width = usable;
            }
        }
        return (left, width);
    }

    /// <summary>
    /// Maps a canvas x back to seconds with the same range the markers use, so dragging a marker
    /// follows the thumb.
    /// </summary>
    private double SliderSecondsFromCanvasX(double x)
    {
        var duration = _player.Duration.TotalSeconds;
        if (duration <= 0)
            return 0;

        var (left, width) = GetSliderEffectiveRange();
        if (width <= 0)
            return 0;

        // With left 8, width 400 and x 208 the fraction is 0.5, which is 60 s of a 120 s file. A
        // pointer past either end is clamped to 0 or the full duration.
        return Math.Clamp((x - left) / width, 0.0, 1.0) * duration;
    }

    private void OnChapterMarkerMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag is not VideoChapter)
            return;

        // A press alone is not a drag yet; OnChapterMarkerMouseMove decides that once the pointer
        // has moved far enough.
        _chapterMarkerPressed = true;
        _chapterMarkerDragging = false;
        _chapterMarkerPressPoint = e.GetPosition(ChapterMarkerCanvas);
        // Capture keeps MouseMove and MouseLeftButtonUp coming to this narrow rectangle after the
        // pointer leaves it.
        element.CaptureMouse();
        e.Handled = true;
    }

    private void OnChapterMarkerMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_chapterMarkerPressed)
            return;

        var pos = e.GetPosition(ChapterMarkerCanvas);
        if (!_chapterMarkerDragging)
        {
            // Movement below the system drag distance counts as part of a click, so a slightly
            // shaky click still jumps to the chapter.
            if (Math.Abs(pos.X - _chapterMarkerPressPoint.X) < SystemParameters.MinimumHorizontalDragDistance)
                return;
            // Past the drag threshold the marker behaves like the slider thumb.
            _chapterMarkerDragging = true;
            // Setting _isDraggingSlider stops OnSliderValueChanged from seeking on every move.
            // Only the slider moves during the drag, and one seek happens on release.
            _isDraggingSlider = true;
        }
        PositionSlider.Value = SliderSecondsFromCanvasX(pos.X);
    }

    private void OnChapterMarkerMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element)
            return;

        // The flags are copied and cleared before the capture is released. Releasing raises
        // LostMouseCapture, and with the flags already clear that handler returns early, leaving
        // the rest of the handling here.
        var wasPressed = _chapterMarkerPressed;
        var wasDragging = _chapterMarkerDragging;
        _chapterMarkerPressed = false;
        _chapterMarkerDragging = false;
        element.ReleaseMouseCapture();
        if (!wasPressed)
            return;

        e.Handled = true;
        // A drag seeks to where the slider was left. A press without a drag jumps to the start of
        // the chapter.
        if (wasDragging)
        {
            _isDraggingSlider = false;
            AsioDiagnosticLog.Line(
                $"[DiagSlider] dragCompleted value={PositionSlider.Value:F3}s state={_player.State} " +
                $"dur={_player.Duration.TotalSeconds:F3}s -> Seek (chapter-marker drag)");
            SeekTo(TimeSpan.FromSeconds(PositionSlider.Value));
            return;
        }

        if (element.Tag is not VideoChapter chapter)
            return;

        AsioDiagnosticLog.Line($"[DiagChapter] clickJump target={chapter.Start.TotalSeconds:F3}s title={chapter.Title}");
        SeekTo(chapter.Start);
    }

    private void OnChapterMarkerLostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // Capture lost without a mouse up resets the press and drag state without seeking.
        if (!_chapterMarkerPressed && !_chapterMarkerDragging)
            return;

        _chapterMarkerPressed = false;
        _chapterMarkerDragging = false;
        _isDraggingSlider = false;
    }

    private void OnPositionSliderRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var chapters = _player.Chapters;
        if (chapters.Count == 0)
            return;
        if (sender is not FrameworkElement target)
            return;

        // The chapter containing the current position gets the check mark, or none if the position
        // is before the first chapter.
        var current = GetCurrentChapterIndex(_player.Position);
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = target,
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
        };
        // The menu is rebuilt on every right click from the current chapter list and is not kept
        // afterwards.
        for (var i = 0; i < chapters.Count; i++)
        {
            var chapter = chapters[i];
            var item = new System.Windows.Controls.MenuItem
            {
                Header = FormatChapterToolTip(chapter),
                IsCheckable = true,
                IsChecked = i == current,
                Tag = chapter,
            };
            item.Click += OnChapterMenuItemClick;
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void OnChapterMenuItemClick(object sender, RoutedEventArgs e)
    {
        // The target chapter is read back from the item's Tag.
        if (sender is not System.Windows.Controls.MenuItem item || item.Tag is not VideoChapter chapter)
            return;

        AsioDiagnosticLog.Line($"[DiagChapter] menuJump target={chapter.Start.TotalSeconds:F3}s title={chapter.Title}");
        SeekTo(chapter.Start);
    }

    // Last chapter whose start is at or before the position (10 ms tolerance), or -1.
    private int GetCurrentChapterIndex(TimeSpan pos)
    {
        var chapters = _player.Chapters;
        var tolerance = TimeSpan.FromMilliseconds(10);
        var index = -1;
        for (var i = 0; i < chapters.Count; i++)
        {
            // Chapters are assumed to be in ascending start order, since the loop stops at the
            // first later one. With starts 0, 60 and 120 s and a position of 59.995 s, the
            // tolerance moves the limit to 60.005 s, so index 1 is returned.
            if (!(chapters[i].Start <= pos + tolerance))
                break;
            index = i;
        }
        return index;
    }

    private static string FormatChapterToolTip(VideoChapter ch)
    {
        var time = FormatTime(ch.Start);
        // A chapter without a title shows only its start time.
        if (string.IsNullOrEmpty(ch.Title))
            return time;

        var format = LocalizationService.L("Chapter_ToolTipFormat");
        // The localized format receives the title as argument 0 and the time as argument 1.
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, ch.Title, time);
    }

    private void OnChapterMarkerCanvasSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Marker positions depend on ActualWidth, so they are recomputed after each resize, but
        // only when there are chapters.
        if (_player.Chapters.Count > 0)
            RefreshChapterMarkers();
    }

    private static System.Windows.Media.Imaging.BitmapImage? TryDecodeCoverArt(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0)
            return null;

        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image does not depend on the
            // stream afterwards. Freeze makes it immutable and usable from other threads.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            // Corrupt or unsupported image data only gets logged; the caller gets null and falls
            // back to the default cover.
            AsioDiagnosticLog.Line("[DiagCoverArt] decode failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private static System.Windows.Media.Imaging.BitmapImage? LoadDefaultCoverArt()
    {
        // The default cover is read from the application's base directory. A missing file gives
        // null, not an exception.
        var path = Path.Combine(AppContext.BaseDirectory, "default-cover.png");
        if (!File.Exists(path))
        {
            AsioDiagnosticLog.Line("[DiagCoverArt-Default] file not found: " + path);
            return null;
        }

        try
        {
            // The using statement disposes the file stream when the method returns, which works
            // because OnLoad has already read it in full.
            using var stream = File.OpenRead(path);
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();
            AsioDiagnosticLog.Line($"[DiagCoverArt-Default] loaded {image.PixelWidth}x{image.PixelHeight} from {path}");
            return image;
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line("[DiagCoverArt-Default] load failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private void OnPlayerError(object sender, Exception ex)
    {
        // The exception details go only to the log. The user gets a generic localized message in a
        // box owned by this window.
        AsioDiagnosticLog.Line("[player error] " + ex.GetType().Name + ": " + ex.Message);
        Dispatcher.BeginInvoke(new Action(() =>
        {
            UpdateStateDisplay();
            System.Windows.MessageBox.Show(
                this,
                LocalizationService.L("Error_OpenFailed"),
                LocalizationService.L("Error_OutputTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }));
    }

    private void OnPositionTimerTick(object sender, EventArgs e)
    {
        UpdateTimeDisplay();
        LogClockTick();
    }

    // Logs the sink/clock/source positions each tick and, while playing, the
    // drift of the output position against wall-clock time.
    private void LogClockTick()
    {
        var clock = _player.Clock;
        // Without a clock nothing is logged.
        if (clock == null)
            return;

        try
        {
            var sinkPos = _player.Sink.OutputPosition;
            var generation = _player.Sink.Generation;
            var clockNow = clock.Now;
            var sourcePos = _player.Position;
            var currentPath = _player.CurrentPath;
            var fileName = currentPath != null ? Path.GetFileName(currentPath) : "(none)";
            AsioDiagnosticLog.Line(
                $"[ClockTick] file='{fileName}' state={_player.State} " +
                $"sink={sinkPos.TotalSeconds:F3}s/gen{generation} " +
                $"clock={clockNow.TotalSeconds:F3}s src={sourcePos.TotalSeconds:F3}s");

            // Drift is only measured while playing and after the output position has moved past
            // zero.
            if (_player.State == PlaybackState.Playing && sinkPos > TimeSpan.Zero)
            {
                var realtime = _driftStopwatch.Elapsed;
                // A missing baseline, or an output position that has gone backwards, starts a new
                // baseline instead of reporting a negative elapsed time.
                if (!_driftClock0.HasValue || sinkPos < _driftClock0.Value)
                {
                    _driftClock0 = sinkPos;
                    _driftRealtime0 = realtime;
                }
                else
                {
                    var outputElapsed = sinkPos - _driftClock0.Value;
                    var realtimeElapsed = realtime - _driftRealtime0;
                    // With a baseline of 10.000 s output at 2.000 s wall time, and a tick of
                    // 15.020 s at 7.000 s, output elapsed is 5.020 s and wall time elapsed is
                    // 5.000 s. That gives a drift of +20.0 ms and a ratio of 1.004.
                    var driftMs = (outputElapsed - realtimeElapsed).TotalMilliseconds;
                    var ratio = realtimeElapsed.TotalSeconds > 0
                        ? outputElapsed.TotalSeconds / realtimeElapsed.TotalSeconds
                        : 0.0;
                    var packetPts = _player.LatestAudioPacketPts is { } pts
                        ? $"{pts.TotalSeconds:F3}s"
                        : "n/a";
                    AsioDiagnosticLog.Line(
                        $"[DiagDrift] output={sinkPos.TotalSeconds:F3}s realtime={realtime.TotalSeconds:F3}s " +
                        $"packetPts={packetPts} " +
                        $"outputElapsed={outputElapsed.TotalSeconds:F3}s realtimeElapsed={realtimeElapsed.TotalSeconds:F3}s " +
                        $"drift={driftMs:+0.0;-0.0}ms ratio={ratio:F6}");
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading positions is logged, so the timer tick handler never
            // throws.
            AsioDiagnosticLog.Line("[ClockTick] tick failed: " + ex.Message);
        }
    }

    private void OnSliderDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
    {
        // Suppresses the per-change seeks in OnSliderValueChanged for as long as the thumb is
        // held.
        _isDraggingSlider = true;
    }

    private void OnSliderDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        _isDraggingSlider = false;
        AsioDiagnosticLog.Line(
            $"[DiagSlider] dragCompleted value={PositionSlider.Value:F3}s state={_player.State} " +
            $"dur={_player.Duration.TotalSeconds:F3}s -> Seek");
        // One seek is made for the whole drag, to the final thumb value.
        SeekTo(TimeSpan.FromSeconds(PositionSlider.Value));
    }

    private void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Code-driven changes and changes during a drag never seek here.
        if (_isUpdatingSliderFromCode || _isDraggingSlider)
            return;

        // With nothing loaded, a click on the track is logged and ignored.
        if (_player.State == PlaybackState.Idle)
        {
            AsioDiagnosticLog.Line($"[DiagSlider] valueChanged value={PositionSlider.Value:F3}s skipped=Idle");
            return;
        }

        AsioDiagnosticLog.Line(
            $"[DiagSlider] valueChanged value={PositionSlider.Value:F3}s state={_player.State} " +
            $"dur={_player.Duration.TotalSeconds:F3}s -> Seek (track click)");
        SeekTo(TimeSpan.FromSeconds(PositionSlider.Value));
    }

    private void OnWindowDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // The checks run in the same order as OnWindowDrop, so the cursor only offers Copy for
        // drops that OnWindowDrop would handle.
        e.Handled = true;
        // A dragged URL is not a file/folder drop, so it skips the path probing
        // inside TryGetExpandedSupportedDropPaths entirely.
        if (TryGetAcceptableUrlDrop(e) is not null)
        {
            e.Effects = System.Windows.DragDropEffects.Copy;
            return;
        }

        if (TryGetSingleM3u8Drop(e) is not null)
        {
            e.Effects = System.Windows.DragDropEffects.Copy;
            return;
        }

        e.Effects = TryGetExpandedSupportedDropPaths(e).Length > 0
            ? System.Windows.DragDropEffects.Copy
            : System.Windows.DragDropEffects.None;
    }

    /// <summary>
    /// As an async void event handler, any exception after an await is not seen by the caller of
    /// the event.
    /// </summary>
    private async void OnWindowDrop(object sender, System.Windows.DragEventArgs e)
    {
        // A dragged URL is handled before any local-path probing.
        if (TryGetAcceptableUrlDrop(e) is { } droppedUrl)
        {
            e.Handled = true;
            Activate();
            // A URL that is a playlist is handled completely by TryHandleUrlPlaylistAsync, and
            // nothing else happens.
            if (await TryHandleUrlPlaylistAsync(droppedUrl))
                return;
            // With the playlist pane open the dropped URL is ADDED to the playlist
            // (never replacing the current one) instead of playing immediately.
            if (IsPlaylistPaneShown)
            {
                _lastPlaylistWasFolderDrop = false;
                ApplyKindFromContent(new[] { droppedUrl });
                _playlistViewModel.AppendSorted(new[] { droppedUrl });
            }
            else
            {
                await PlayUrlAsync(droppedUrl, null);
            }
            return;
        }

        // A single .m3u8 drop is handled as an external playlist.
        if (TryGetSingleM3u8Drop(e) is { } m3u8Path)
        {
            e.Handled = true;
            Activate();
            await TryHandleExternalPlaylistAsync(m3u8Path);
            return;
        }

        // A single dropped folder is handled ahead of the generic supported-file drop.
        if (TryGetSingleFolderDrop(e) is { } folder)
        {
            e.Handled = true;
            Activate();
            HandleFolderDrop(folder);
            return;
        }

        // Read the drop payload ONCE: the expansion enumerates the filesystem,
        // so it must not be repeated.
        var paths = TryGetExpandedSupportedDropPaths(e);
        if (paths.Length == 0)
            return;

        e.Handled = true;
        Activate();

        // A single path is first offered to the DVD handler. Otherwise it is added to the open
        // playlist pane, or played directly when the pane is hidden.
        if (paths.Length == 1)
        {
            if (TryHandleDvdDisc(paths[0]))
                return;
            if (IsPlaylistPaneShown)
            {
                _lastPlaylistWasFolderDrop = false;
                _playlistViewModel.AppendSorted(paths);
                return;
            }
            await PlayDroppedSingleAsync(paths[0]);
        }
        else
        {
            // A multi-file drop shows the pane, picks the playlist kind from the dropped files,
            // and then replaces the contents.
            EnsurePlaylistPaneVisible();
            RequestPlaylistAutoFit(false);
            ApplyKindFromContent(paths);
            _playlistViewModel.ReplaceWithSorted(paths);
            // Multi-file drops replace the playlist and focus its first entry.
            ClearSavedPlaylistAssociation();
            PlaylistPaneControl.FocusFirstEntry();
        }
    }

    private void ApplyKindFromContent(IEnumerable<string> files)
    {
        var kind = PlaylistKindClassifier.Classify(files);
        // The kind is only switched when it differs from the current selection, so dropping
        // matching content does not switch the active playlist again.
        if (_settings.PlaylistKindSelection == kind)
            return;
        // Sync the panel ComboBox, then switch the active playlist kind.
        PlaylistPaneControl.SetSelectedKind(kind);
        SwitchPlaylistKind(kind);
    }
}
