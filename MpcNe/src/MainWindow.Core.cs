/*
 * The core of the main window: its fields, the constructor that loads the settings, builds the
 * menus, opens the initial output and wires the player, renderer, playlist, timers, key bindings
 * and global hotkeys, the closing that saves and releases all of it, and the window, playlist and
 * command-line helpers the other partials call. Global hotkeys are registered with RegisterHotKey
 * on the window handle; WM_HOTKEY runs the action through the same path as a local key binding.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Playlist;
using MpcNe.Rendering;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;

namespace MpcNe;

public partial class MainWindow : Window
{
    private const string SaveFrameDefaultBaseName = "frame";
    private const string SaveFrameExtensionPng = ".png";
    private const string SaveFrameExtensionJpg = ".jpg";
    private const string SaveFrameExtensionJpeg = ".jpeg";
    private const int SaveFrameJpegQuality = 95;

    private const int WmHotkey = 0x0312;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    private const uint ModNoRepeat = 0x4000;
    /// <summary>Hotkey ids this window registers start above this (ids are per window handle).</summary>
    private const int HotkeyIdBase = 0x1000;

    /// <summary>The idle picture: the default cover beside the executable, loaded on first use (null when missing).</summary>
    private static readonly Lazy<WpfImageSource?> s_defaultCoverArt = new(() => LoadDefaultCoverArt());

    private readonly AppSettings _settings;
    private readonly WpfVideoRenderer _videoRenderer;
    private readonly PlaylistViewModel _playlistViewModel;
    private readonly PlaylistStore _musicPlaylistStore = new(PlaylistKind.Music);
    private readonly PlaylistStore _videoPlaylistStore = new(PlaylistKind.Video);
    private readonly DispatcherTimer _positionTimer;
    private readonly System.Diagnostics.Stopwatch _driftStopwatch = new();
    /// <summary>Registered hotkey id -> the action it runs.</summary>
    private readonly Dictionary<int, PlaybackAction> _registeredHotkeys = new();

    /// <summary>Replaced on every output switch (see SwitchOutputCoreAsync).</summary>
    private MediaPlayer _player;
    /// <summary>Set by ReloadKeyBindings, which the constructor calls.</summary>
    private KeyBindingResolver _keyBindings = null!;
    private HwndSource? _hwndSource;

    // Output menu state.
    private MenuItem? _currentOutputItem;
    private bool _isSwitchingOutput;
    private bool _outputSwitchInFlight;

    // Transport state.
    private bool _isDraggingSlider;
    private bool _isUpdatingSliderFromCode;
    private bool _isUpdatingVolumeFromCode;
    private bool _isMuted;
    private double _preMuteVolume;
    private bool _chapterMarkerPressed;
    private bool _chapterMarkerDragging;
    private Point _chapterMarkerPressPoint;
    private DispatcherTimer? _videoAreaSingleClickTimer;
    private DispatcherTimer? _volumeOsdTimer;
    private int _videoRotationDegrees;

    // Clock drift log (LogClockTick).
    private TimeSpan? _driftClock0;
    private TimeSpan _driftRealtime0;

    // Full screen.
    private Rect _preFullScreenBounds;
    private WindowState _preFullScreenState;
    private bool _playlistPaneHiddenForFullScreen;

    // Playlist.
    private string? _selectedSavedPlaylistName;
    private bool _lastPlaylistWasFolderDrop;
    private bool _pendingPlaylistAutoFit;
    private bool _autoFitGotTags;
    private bool _autoFitGotMediaOpened;

    // URL playback.
    private bool _urlOpenInFlight;
    private bool _urlPlaylistEnumerationInFlight;
    private int _consecutiveUrlResolveFailures;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const uint MonitorDefaultToNearest = 2;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfo lpmi);

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public int MonitorLeft, MonitorTop, MonitorRight, MonitorBottom;
        public int WorkLeft, WorkTop, WorkRight, WorkBottom;
        public uint Flags;
    }

    public MainWindow()
    {
        InitializeComponent();

        _settings = AppSettings.Load();
        // The ASIO sink reads these statics when it opens; the settings window sets them on OK.
        AsioAudioSink.PlaybackMode = _settings.AsioPlaybackMode;
        AsioAudioSink.ResampleOutputSampleRate = _settings.AsioResampleOutputSampleRate;
        AsioAudioSink.PostResetDacMarginMs = _settings.AsioPostResetDacMarginMs;

        Topmost = _settings.AlwaysOnTop;
        AlwaysOnTopMenuItem.IsChecked = _settings.AlwaysOnTop;
        UpdateThemeMenuChecks();
        UpdateInitialDisplayMenuChecks();
        BuildWindowSizePresetItems();
        BuildLanguageMenu();

        PopulateAsioMenu();
        PopulateWasapiMenus();
        var (sink, outputItem) = ChooseInitialOutput();
        _isSwitchingOutput = true;
        try
        {
            outputItem.IsChecked = true;
            _currentOutputItem = outputItem;
        }
        finally
        {
            _isSwitchingOutput = false;
        }

        _videoRenderer = new WpfVideoRenderer(Dispatcher);
        _videoRenderer.BitmapChanged += OnVideoBitmapChanged;
        _videoRenderer.RotationChanged += OnVideoRotationChanged;
        VideoImage.Source = s_defaultCoverArt.Value;

        _player = new MediaPlayer(sink, _videoRenderer);
        _player.StateChanged += OnPlayerStateChanged;
        _player.MediaOpened += OnPlayerMediaOpened;
        _player.Seeked += OnPlayerSeeked;
        _player.MediaEnded += OnPlayerMediaEnded;
        _player.ErrorOccurred += OnPlayerError;
        _preMuteVolume = _settings.Volume;
        ApplyVolume(_settings.Volume, persist: false);

        _playlistViewModel = new PlaylistViewModel();
        _playlistViewModel.TagsLoaded += OnPlaylistTagsLoaded;
        PlaylistPaneControl.ViewModel = _playlistViewModel;
        PlaylistPaneControl.SetSelectedKind(_settings.PlaylistKindSelection);
        PlaylistPaneControl.RepeatMode = _settings.PlaylistRepeatMode;
        PlaylistPaneControl.PlayRequested += OnPlaylistPlayRequested;
        PlaylistPaneControl.StopRequested += OnPlaylistStopRequested;
        PlaylistPaneControl.ClearRequested += OnPlaylistClearRequested;
        PlaylistPaneControl.RenameRequested += OnPlaylistRenameRequested;
        PlaylistPaneControl.FilesDropped += OnPlaylistFilesDropped;
        PlaylistPaneControl.UrlsDropped += OnPlaylistUrlsDropped;
        PlaylistPaneControl.SavedPlaylistSelected += OnPlaylistSavedPlaylistSelected;
        PlaylistPaneControl.KindChanged += OnPlaylistKindChanged;
        PlaylistPaneControl.RepeatModeChanged += OnPlaylistRepeatModeChanged;
        RefreshSavedPlaylistsCombo();
        ApplyPlaylistPaneLayout();
        UpdatePlaylistMenuChecks();

        _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _positionTimer.Tick += OnPositionTimerTick;

        ReloadKeyBindings();
        Activated += OnActivatedRecoverLostKeyboardFocus;
        // Hotkeys need the window handle, which exists from SourceInitialized on.
        SourceInitialized += OnWindowSourceInitialized;

        if (CliOptions.InputPath is not null)
        {
            Loaded += OnCliAutoPlay;
        }
        if (CliOptions.SequenceRun)
        {
            Loaded += OnSequenceRun;
        }

        UpdateStateDisplay();
        UpdateOutputDisplay();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel)
        {
            return;
        }

        if (IsPlaylistPaneShown)
        {
            _settings.PlaylistPaneWidth = EffectivePlaylistPaneWidth();
        }
        try
        {
            _settings.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AsioDiagnosticLog.Line($"[MainWindow] saving settings on close failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        UnregisterGlobalHotkeys();
        _hwndSource?.RemoveHook(OnWindowMessage);
        _hwndSource = null;

        _positionTimer.Stop();
        _videoAreaSingleClickTimer?.Stop();
        _volumeOsdTimer?.Stop();

        _player.StateChanged -= OnPlayerStateChanged;
        _player.MediaOpened -= OnPlayerMediaOpened;
        _player.Seeked -= OnPlayerSeeked;
        _player.MediaEnded -= OnPlayerMediaEnded;
        _player.ErrorOccurred -= OnPlayerError;
        _player.Dispose();
        IdleSuppressor.Apply(IdleSuppression.None);

        base.OnClosed(e);
    }

    // ------------------------------------------------------------------
    // Full screen and window size
    // ------------------------------------------------------------------

    /// <summary>Full screen is the borderless style; RestoreFromFullScreen puts the border back.</summary>
    private bool IsFullScreen => WindowStyle == WindowStyle.None;

    private void ApplyFullScreen()
    {
        SetChromeVisibility(false);
        // Changing the style of a maximized window keeps its old frame; maximize again afterwards.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.None;
        Topmost = true;
        WindowState = WindowState.Maximized;
    }

    /// <summary>Shows or hides everything around the video: menu, transport bar and status bar.</summary>
    private void SetChromeVisibility(bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        MainMenu.Visibility = visibility;
        TransportBar.Visibility = visibility;
        MainStatusBar.Visibility = visibility;
    }

    /// <summary>
    /// Leaves full screen and maximized state, lays the window out and returns the size the window
    /// adds around the video area (frame, menu, bars and the playlist pane).
    /// </summary>
    private void PrepareWindowedChrome(out double chromeW, out double chromeH)
    {
        if (IsFullScreen)
        {
            RestoreFromFullScreen();
        }
        if (WindowState != WindowState.Normal)
        {
            WindowState = WindowState.Normal;
        }
        UpdateLayout();
        chromeW = Math.Max(0, ActualWidth - VideoArea.ActualWidth);
        chromeH = Math.Max(0, ActualHeight - VideoArea.ActualHeight);
    }

    /// <summary>
    /// The work area of the monitor the window is on, in WPF units; the primary monitor's before
    /// the window has a handle.
    /// </summary>
    private Rect CurrentWorkArea()
    {
        IntPtr hwnd = new WindowInteropHelper(this).Handle;
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (hwnd == IntPtr.Zero
            || PresentationSource.FromVisual(this)?.CompositionTarget is not { } target
            || !GetMonitorInfo(MonitorFromWindow(hwnd, MonitorDefaultToNearest), ref info))
        {
            return SystemParameters.WorkArea;
        }
        var work = new Rect(info.WorkLeft, info.WorkTop, info.WorkRight - info.WorkLeft, info.WorkBottom - info.WorkTop);
        return Rect.Transform(work, target.TransformFromDevice);
    }

    /// <summary>Shrinks the window to the work area if needed and moves it fully inside.</summary>
    private void ClampIntoWorkArea()
    {
        var workArea = CurrentWorkArea();
        if (Width > workArea.Width)
        {
            Width = workArea.Width;
        }
        if (Height > workArea.Height)
        {
            Height = workArea.Height;
        }
        Left = Math.Max(workArea.Left, Math.Min(Left, workArea.Right - Width));
        Top = Math.Max(workArea.Top, Math.Min(Top, workArea.Bottom - Height));
    }

    /// <summary>Sizes the video area to the source's pixel size (Fit-Height when that does not fit).</summary>
    private void ApplyActualSizeRaw(int sourceW, int sourceH)
    {
        ApplyVideoAreaSize(sourceW, sourceH);
    }

    private void ApplyFitHeight(VideoFormat fmt)
    {
        ApplyFitHeightRaw(fmt.EffectiveDisplayWidth, fmt.EffectiveDisplayHeight);
    }

    /// <summary>
    /// Makes the window as tall as the work area with the video area keeping the source's aspect
    /// ratio; narrower than that when the resulting width would not fit.
    /// </summary>
    private void ApplyFitHeightRaw(int sourceW, int sourceH)
    {
        if (sourceW <= 0 || sourceH <= 0)
        {
            return;
        }

        PrepareWindowedChrome(out double chromeW, out double chromeH);
        var workArea = CurrentWorkArea();
        double videoH = workArea.Height - chromeH;
        double videoW = videoH * sourceW / sourceH;
        if (videoW + chromeW > workArea.Width)
        {
            videoW = workArea.Width - chromeW;
            videoH = videoW * sourceH / sourceW;
        }
        if (videoW <= 0 || videoH <= 0)
        {
            return;
        }

        Width = videoW + chromeW;
        Height = videoH + chromeH;
        ClampIntoWorkArea();
    }

    /// <summary>The displayed size of the current video (rotation applied), or null without video.</summary>
    private (int W, int H)? GetCurrentDisplaySourceSize()
    {
        if (_player.State is PlaybackState.Idle or PlaybackState.Closed
            || !_player.HasVideo
            || _player.VideoFormat is not { } fmt
            || fmt.EffectiveDisplayWidth <= 0
            || fmt.EffectiveDisplayHeight <= 0)
        {
            return null;
        }

        return Math.Abs(_videoRotationDegrees % 180) == 90
            ? (fmt.EffectiveDisplayHeight, fmt.EffectiveDisplayWidth)
            : (fmt.EffectiveDisplayWidth, fmt.EffectiveDisplayHeight);
    }

    // ------------------------------------------------------------------
    // Playlist pane
    // ------------------------------------------------------------------

    /// <summary>The pane is wanted by the user and not put away for full screen.</summary>
    private bool IsPlaylistPaneShown => _settings.PlaylistPaneVisible && !_playlistPaneHiddenForFullScreen;

    /// <summary>The pane's width now (the splitter may have changed it), or the saved width before layout.</summary>
    private double EffectivePlaylistPaneWidth()
    {
        double width = PlaylistPaneControl.ActualWidth;
        return width > 0 ? width : Math.Max(160, _settings.PlaylistPaneWidth);
    }

    /// <summary>The saved playlists of the selected kind.</summary>
    private PlaylistStore ActivePlaylistStore =>
        _settings.PlaylistKindSelection == PlaylistKind.Video ? _videoPlaylistStore : _musicPlaylistStore;

    private void RefreshSavedPlaylistsCombo()
    {
        PlaylistPaneControl.SetSavedPlaylists(ActivePlaylistStore.ListNames(), _selectedSavedPlaylistName);
    }

    /// <summary>Makes <paramref name="kind"/> the active playlist kind; the saved-playlist association belongs to the old kind and is dropped.</summary>
    private void SwitchPlaylistKind(PlaylistKind kind)
    {
        _settings.PlaylistKindSelection = kind;
        _settings.Save();
        _selectedSavedPlaylistName = null;
        RefreshSavedPlaylistsCombo();
    }

    /// <summary>Replaces the playlist with <paramref name="items"/> in their order and shows it.</summary>
    private void ApplyLoadedEntriesToPlaylist(IReadOnlyList<PlaylistItem> items)
    {
        EnsurePlaylistPaneVisible();
        RequestPlaylistAutoFit(applyWidth: false);
        _playlistViewModel.ReplaceWith(items);
        PlaylistPaneControl.FocusFirstEntry();
    }

    private void ShowLoadEmptyError()
    {
        MessageBox.Show(
            this,
            LocalizationService.L("Playlist_Error_LoadEmpty"),
            LocalizationService.L("Playlist_Error_Title"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void OnPlaylistSavedPlaylistSelected(object? sender, string name)
    {
        var items = ActivePlaylistStore.Load(name);
        if (items.Count == 0)
        {
            ShowLoadEmptyError();
            // Put the selector back on the playlist that is loaded.
            RefreshSavedPlaylistsCombo();
            return;
        }

        ApplyLoadedEntriesToPlaylist(items);
        _selectedSavedPlaylistName = name;
        _lastPlaylistWasFolderDrop = false;
        _playlistViewModel.MarkClean();
    }

    private void OnPlaylistKindChanged(object? sender, PlaylistKind kind)
    {
        SwitchPlaylistKind(kind);
    }

    private void OnPlaylistRepeatModeChanged(object? sender, PlaylistRepeatMode mode)
    {
        _settings.PlaylistRepeatMode = mode;
        _settings.Save();
    }

    /// <summary>
    /// Asks for the window to be fitted to the playlist once the loaded entries have their tags
    /// (final names) and, when a media open is under way, it has opened (so the initial display
    /// rule has sized the window first).
    /// </summary>
    private void RequestPlaylistAutoFit(bool applyWidth)
    {
        _pendingPlaylistAutoFit = true;
        _autoFitGotTags = false;
        _autoFitGotMediaOpened = false;
    }

    private void TryApplyPlaylistAutoFit()
    {
        if (!_pendingPlaylistAutoFit || !_autoFitGotTags
            || (!_autoFitGotMediaOpened && _player.State == PlaybackState.Loading))
        {
            return;
        }

        _pendingPlaylistAutoFit = false;
        // After the initial display rule, which is queued at Loaded priority.
        Dispatcher.BeginInvoke(new Action(ApplyPlaylistAutoFit), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Grows the window so the pane's list shows every entry (up to the work area height).
    /// </summary>
    private void ApplyPlaylistAutoFit()
    {
        if (!IsPlaylistPaneShown || IsFullScreen || WindowState != WindowState.Normal)
        {
            return;
        }

        var list = FindDescendant<ListBox>(PlaylistPaneControl);
        var scroller = list is null ? null : FindDescendant<ScrollViewer>(list);
        if (list is null || scroller is null || list.Items.Count == 0
            || list.ItemContainerGenerator.ContainerFromIndex(0) is not FrameworkElement first
            || first.ActualHeight <= 0)
        {
            return;
        }

        double missingHeight = list.Items.Count * first.ActualHeight - scroller.ActualHeight;
        if (missingHeight > 0)
        {
            Height = Math.Min(Height + missingHeight, CurrentWorkArea().Height);
        }

        ClampIntoWorkArea();
        AsioDiagnosticLog.Line($"[PlaylistAutoFit] entries={list.Items.Count} window={Width:F0}x{Height:F0}");
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (int i = 0; i < WpfVisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = WpfVisualTreeHelper.GetChild(root, i);
            if (child is T match)
            {
                return match;
            }
            if (FindDescendant<T>(child) is { } nested)
            {
                return nested;
            }
        }
        return null;
    }

    // ------------------------------------------------------------------
    // Command line start
    // ------------------------------------------------------------------

    /// <summary>
    /// Sorts CliOptions.InputPath into what AutoPlayForInputAsync opens: a URL, a playlist (.m3u8
    /// file or folder), a DVD (its VIDEO_TS.IFO) or a media file. False when there is nothing
    /// playable; the reason is logged (and shown for a missing file).
    /// </summary>
    private bool EnsureCliInputReady(
        out string? filePath,
        out string? url,
        out string? playlistPath,
        out string? dvdRootPath)
    {
        filePath = url = playlistPath = dvdRootPath = null;
        var input = CliOptions.InputPath;
        if (string.IsNullOrWhiteSpace(input))
        {
            AsioDiagnosticLog.Line("[CLI] no input given");
            return false;
        }

        if (PlaylistEntry.IsUrl(input))
        {
            if (!SupportedUrlHosts.IsSupported(input))
            {
                AsioDiagnosticLog.Line($"[CLI] unsupported URL: {input}");
                return false;
            }
            url = input;
            return true;
        }

        if (Directory.Exists(input))
        {
            foreach (var discIfo in new[]
                     {
                         Path.Combine(input, DvdVobSet.DiscIfoFileName),
                         Path.Combine(input, "VIDEO_TS", DvdVobSet.DiscIfoFileName),
                     })
            {
                if (File.Exists(discIfo) && DvdVobSet.ResolveDiscTitleSetIfoPaths(discIfo).Count > 0)
                {
                    dvdRootPath = discIfo;
                    return true;
                }
            }
            playlistPath = input;
            return true;
        }

        if (!EnsureLocalFileExists(input, "CLI"))
        {
            return false;
        }

        if (string.Equals(Path.GetExtension(input), ".m3u8", StringComparison.OrdinalIgnoreCase))
        {
            playlistPath = input;
        }
        else if (DvdVobSet.ResolveDiscTitleSetIfoPaths(input).Count > 0)
        {
            dvdRootPath = input;
        }
        else
        {
            filePath = input;
        }
        return true;
    }

    /// <summary>Opens what EnsureCliInputReady found and starts playing it (a list from its first entry).</summary>
    private async Task AutoPlayForInputAsync(string? filePath, string? url, string? playlistPath, string? dvdRootPath)
    {
        AsioDiagnosticLog.Line($"[CLI] auto-play file='{filePath}' url='{url}' playlist='{playlistPath}' dvd='{dvdRootPath}'");
        if (url is not null)
        {
            if (SupportedUrlHosts.IsPlaylistOnlyUrl(url))
            {
                await TryHandleUrlPlaylistAsync(url);
                PlayFirstPlaylistEntry();
            }
            else
            {
                await PlayUrlAsync(url, null);
            }
            return;
        }

        if (playlistPath is not null)
        {
            if (Directory.Exists(playlistPath))
            {
                HandleFolderDrop(playlistPath);
            }
            else
            {
                await TryHandleExternalPlaylistAsync(playlistPath);
            }
            PlayFirstPlaylistEntry();
            return;
        }

        if (dvdRootPath is not null)
        {
            if (TryHandleDvdDisc(dvdRootPath))
            {
                PlayFirstPlaylistEntry();
            }
            return;
        }

        if (filePath is not null)
        {
            await OpenFromExternalAsync(filePath);
        }
    }

    private void PlayFirstPlaylistEntry()
    {
        if (_playlistViewModel.HasEntries && _playlistViewModel.CurrentEntry is null)
        {
            _playlistViewModel.MoveTo(0);
        }
    }

    /// <summary>The local file the window plays now, or null (nothing open, or a URL).</summary>
    private string? GetEffectiveLocalPlaybackPath()
    {
        var path = _player.CurrentPath;
        if (path is null || _player.CurrentOriginUrl is not null || PlaylistEntry.IsUrl(path))
        {
            return null;
        }
        return path;
    }

    // ------------------------------------------------------------------
    // Global hotkeys
    // ------------------------------------------------------------------

    private void OnWindowSourceInitialized(object? sender, EventArgs e)
    {
        _hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        _hwndSource?.AddHook(OnWindowMessage);
        ApplyGlobalHotkeys();
    }

    /// <summary>
    /// Registers the saved global hotkeys system-wide (an action missing from the settings takes
    /// its default), replacing what was registered before. Before the window has a handle this does
    /// nothing; SourceInitialized calls it again.
    /// </summary>
    private void ApplyGlobalHotkeys()
    {
        UnregisterGlobalHotkeys();
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        int id = HotkeyIdBase;
        foreach (var action in Enum.GetValues<PlaybackAction>())
        {
            string? gesture = _settings.GlobalHotkeys.TryGetValue(action, out var saved)
                ? saved
                : AppSettings.DefaultGlobalHotkeys.TryGetValue(action, out var fallback) ? fallback : null;
            if (string.IsNullOrEmpty(gesture))
            {
                continue;
            }
            if (!KeyBindingResolver.TryParse(gesture, out var modifiers, out var key))
            {
                AsioDiagnosticLog.Line($"[Hotkey] {action}: gesture '{gesture}' does not parse — skipped");
                continue;
            }

            uint fsModifiers = ModNoRepeat
                | (modifiers.HasFlag(ModifierKeys.Alt) ? ModAlt : 0)
                | (modifiers.HasFlag(ModifierKeys.Control) ? ModControl : 0)
                | (modifiers.HasFlag(ModifierKeys.Shift) ? ModShift : 0)
                | (modifiers.HasFlag(ModifierKeys.Windows) ? ModWin : 0);
            uint vk = (uint)KeyInterop.VirtualKeyFromKey(key);
            id++;
            if (RegisterHotKey(hwnd, id, fsModifiers, vk))
            {
                _registeredHotkeys[id] = action;
            }
            else
            {
                AsioDiagnosticLog.Line($"[Hotkey] {action}: '{gesture}' not registered (error {Marshal.GetLastWin32Error()}; taken by another program?)");
            }
        }
        AsioDiagnosticLog.Line($"[Hotkey] registered {_registeredHotkeys.Count} global hotkey(s)");
    }

    private void UnregisterGlobalHotkeys()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero)
        {
            foreach (var id in _registeredHotkeys.Keys)
            {
                UnregisterHotKey(hwnd, id);
            }
        }
        _registeredHotkeys.Clear();
    }

    private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && _registeredHotkeys.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            AsioDiagnosticLog.Line($"[DiagHotkey] action={action}");
            RunKeyAction(action);
        }
        return IntPtr.Zero;
    }

    /// <summary>Runs a bound action the way OnWindowPreviewKeyDown does.</summary>
    private async void RunKeyAction(PlaybackAction action)
    {
        if (action == PlaybackAction.PlayPause)
        {
            await DispatchPlayPauseAsync();
            return;
        }
        DispatchAction(action);
    }

    // ------------------------------------------------------------------
    // Language
    // ------------------------------------------------------------------

    private void BuildLanguageMenu()
    {
        LanguageMenu.Items.Clear();
        foreach (var culture in LocalizationService.Instance.SupportedCultures)
        {
            var item = new MenuItem { Tag = culture };
            item.SetResourceReference(HeaderedItemsControl.HeaderProperty, LocalizationService.DisplayNameKey(culture));
            item.Click += OnLanguageClick;
            LanguageMenu.Items.Add(item);
        }
        UpdateLanguageMenuChecks();
    }

    private void UpdateLanguageMenuChecks()
    {
        var current = LocalizationService.Instance.CurrentCulture;
        foreach (var item in LanguageMenu.Items.OfType<MenuItem>())
        {
            item.IsChecked = item.Tag is CultureInfo culture
                && string.Equals(culture.Name, current.Name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private void OnLanguageClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: CultureInfo culture })
        {
            return;
        }

        LocalizationService.Instance.SetCulture(culture);
        UpdateLanguageMenuChecks();
        // Texts set from code keep the old language until they are written again; rewrite the visible ones.
        UpdateStateDisplay();
        UpdateOutputDisplay();
    }
}
