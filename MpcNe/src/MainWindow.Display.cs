using System;
using System.Windows;
using System.Windows.Controls;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Theming;

namespace MpcNe;

public partial class MainWindow
{
    private void OnAlwaysOnTopClick(object sender, RoutedEventArgs e)
    {
        Topmost = AlwaysOnTopMenuItem.IsChecked;
        _settings.AlwaysOnTop = AlwaysOnTopMenuItem.IsChecked;
        _settings.Save();
    }

    private void OnThemeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not ThemeKind kind)
        {
            return;
        }

        System.Windows.Application.Current.ThemeMode = ThemeMapper.ToThemeMode(kind);
        TitleBarTextColor.RefreshAll();
        _settings.Theme = kind;
        _settings.Save();
        UpdateThemeMenuChecks();
    }

    private void UpdateThemeMenuChecks()
    {
        ThemeSystemMenuItem.IsChecked = _settings.Theme == ThemeKind.System;
        ThemeLightMenuItem.IsChecked = _settings.Theme == ThemeKind.Light;
        ThemeDarkMenuItem.IsChecked = _settings.Theme == ThemeKind.Dark;
    }

    private void OnInitialDisplayClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem item || item.Tag is not InitialDisplay display)
        {
            return;
        }

        _settings.InitialDisplay = display;
        _settings.Save();
        UpdateInitialDisplayMenuChecks();
    }

    private void UpdateInitialDisplayMenuChecks()
    {
        InitialActualMenuItem.IsChecked = _settings.InitialDisplay == InitialDisplay.Actual;
        InitialFitHeightMenuItem.IsChecked = _settings.InitialDisplay == InitialDisplay.FitHeight;
        InitialFullScreenMenuItem.IsChecked = _settings.InitialDisplay == InitialDisplay.FullScreen;
    }
    // ------------------------------------------------------------------
    // Window size presets (percentage scale of the source video pixel size)
    //
    // A preset picks the final video-area size (source_w * pct/100, source_h * pct/100)
    // via ApplyVideoAreaSize. Sizes larger than the current monitor's work area fall
    // back to Fit-Height.
    // ------------------------------------------------------------------

    private void BuildWindowSizePresetItems()
    {
        AppendWindowSizeScaleItems(WindowSizeMenu);
        AppendWindowSizeScaleItems(VideoAreaContextMenu);
    }

    private void AppendWindowSizeScaleItems(ItemsControl host)
    {
        host.Items.Add(new Separator());
        string fmt = LocalizationService.L("Menu_View_WindowSize_PresetFormat");
        foreach (var scale in WindowSizePresets.Scales)
        {
            var m = new MenuItem
            {
                Header = string.Format(fmt, scale.Percent),
                Tag = scale,
                IsCheckable = true,
            };
            m.Click += OnWindowSizePresetClick;
            host.Items.Add(m);
        }
    }

    private void OnWindowSizeMenuOpened(object sender, RoutedEventArgs e)
    {
        SyncWindowSizeMenuState(
            WindowSizeMenu,
            WindowSizeActualMenuItem,
            WindowSizeFitHeightMenuItem,
            WindowSizeFullScreenMenuItem);
    }

    private void OnVideoAreaContextMenuOpened(object sender, RoutedEventArgs e)
    {
        SyncWindowSizeMenuState(
            VideoAreaContextMenu,
            VideoAreaActualMenuItem,
            VideoAreaFitHeightMenuItem,
            VideoAreaFullScreenMenuItem);
    }

    private void SyncWindowSizeMenuState(
        ItemsControl host,
        MenuItem actualItem,
        MenuItem fitHeightItem,
        MenuItem fullScreenItem)
    {
        var sourceSizeOpt = GetCurrentDisplaySourceSize();
        bool hasVideo = sourceSizeOpt.HasValue;

        // Actual / Fit-Height and every non "Full Screen" preset need a loaded media size;
        // with no media they have no reference frame, so disable + uncheck them. The
        // Full Screen item is independent of the media size and stays available.
        actualItem.IsEnabled = hasVideo;
        fitHeightItem.IsEnabled = hasVideo;
        fullScreenItem.IsEnabled = true;
        foreach (var raw in host.Items)
        {
            if (raw is MenuItem mi && mi.Tag is WindowSizeScale)
            {
                mi.IsEnabled = hasVideo;
            }
        }

        bool fullScreen = IsFullScreen;
        fullScreenItem.IsChecked = fullScreen;

        if (fullScreen)
        {
            actualItem.IsChecked = false;
            fitHeightItem.IsChecked = false;
            foreach (var raw in host.Items)
            {
                if (raw is MenuItem mi && mi.Tag is WindowSizeScale)
                {
                    mi.IsChecked = false;
                }
            }
            return;
        }

        double curW = VideoArea.ActualWidth;
        double curH = VideoArea.ActualHeight;
        double chromeH = ActualHeight - curH;
        var workArea = CurrentWorkArea();
        double maxH = workArea.Height - chromeH;

        actualItem.IsChecked = sourceSizeOpt is { } src
            && IsAtSourceScale(curW, curH, src.W, src.H, 100);
        fitHeightItem.IsChecked = Math.Abs(curH - maxH) <= WindowSizePresets.SizeMatchTolerancePx;

        foreach (var raw in host.Items)
        {
            if (raw is not MenuItem mi)
            {
                continue;
            }
            if (mi.Tag is not WindowSizeScale scale)
            {
                continue;   // separator / non-preset
            }
            mi.IsChecked = sourceSizeOpt is { } src2
                && IsAtSourceScale(curW, curH, src2.W, src2.H, scale.Percent);
        }
    }

    private static bool IsAtSourceScale(double currentW, double currentH, int srcW, int srcH, int percent)
    {
        double targetW = srcW * percent / 100.0;
        double targetH = srcH * percent / 100.0;
        return Math.Abs(currentW - targetW) <= WindowSizePresets.SizeMatchTolerancePx && Math.Abs(currentH - targetH) <= WindowSizePresets.SizeMatchTolerancePx;
    }

    /// <summary>
    /// Refresh the Actual / Fit-Height / preset checks of BOTH the main-menu Window Size
    /// menu and the video-area context menu. Called after every resize path (Actual,
    /// Fit-Height, preset, full-screen toggle) so the submenu the user did NOT just open
    /// keeps reflecting the true current size.
    /// </summary>
    private void RefreshAllWindowSizeMenuChecks()
    {
        SyncWindowSizeMenuState(
            WindowSizeMenu,
            WindowSizeActualMenuItem,
            WindowSizeFitHeightMenuItem,
            WindowSizeFullScreenMenuItem);
        SyncWindowSizeMenuState(
            VideoAreaContextMenu,
            VideoAreaActualMenuItem,
            VideoAreaFitHeightMenuItem,
            VideoAreaFullScreenMenuItem);
    }

    private void OnWindowSizeActualClick(object sender, RoutedEventArgs e)
    {
        if (GetCurrentDisplaySourceSize() is { } src)
        {
            ApplyActualSizeRaw(src.W, src.H);
        }
        RefreshAllWindowSizeMenuChecks();
    }

    private void OnWindowSizeFitHeightClick(object sender, RoutedEventArgs e)
    {
        if (GetCurrentDisplaySourceSize() is { } src)
        {
            ApplyFitHeightRaw(src.W, src.H);
        }
        RefreshAllWindowSizeMenuChecks();
    }

    private void OnWindowSizeFullScreenClick(object sender, RoutedEventArgs e)
    {
        if (!IsFullScreen)
        {
            ToggleFullScreen();
        }
        RefreshAllWindowSizeMenuChecks();
    }

    private void OnWindowSizePresetClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item
            && item.Tag is WindowSizeScale scale
            && GetCurrentDisplaySourceSize() is { } src)
        {
            // Round to the nearest pixel (e.g. 1280×720 × 150% = 1920×1080 exactly).
            int targetW = (int)Math.Round(src.W * scale.Percent / 100.0);
            int targetH = (int)Math.Round(src.H * scale.Percent / 100.0);
            ApplyVideoAreaSize(targetW, targetH);
        }
        RefreshAllWindowSizeMenuChecks();
    }

    private void ApplyVideoAreaSize(int videoW, int videoH)
    {
        if (videoW <= 0 || videoH <= 0)
        {
            return;
        }

        PrepareWindowedChrome(out double chromeW, out double chromeH);
        var workArea = CurrentWorkArea();
        double targetWinW = videoW + chromeW;
        double targetWinH = videoH + chromeH;

        // Preset chose a size too large for the current work area: reuse Fit-Height so
        // the window stays inside the visible monitor instead of overflowing the taskbar.
        if (targetWinH > workArea.Height || targetWinW > workArea.Width)
        {
            if (GetCurrentDisplaySourceSize() is { } src)
            {
                ApplyFitHeightRaw(src.W, src.H);
            }
            return;
        }

        Width = targetWinW;
        Height = targetWinH;
        ClampIntoWorkArea();
    }

    private void ApplyInitialDisplay()
    {
        if (_player.VideoFormat is not { } fmt)
        {
            return;
        }

        // If the window is already in full-screen, do NOT re-apply an initial-display
        // rule. Initial display is meant to set the starting size of the first frame,
        // not undo a later user choice.
        if (IsFullScreen)
        {
            return;
        }

        // Defer until WPF has finished its layout pass so the size changes are not
        // overwritten by pending layout work.
        Dispatcher.BeginInvoke(
            new Action(() => ApplyInitialDisplayCore(fmt)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void ApplyInitialDisplayCore(VideoFormat fmt)
    {
        switch (_settings.InitialDisplay)
        {
            default:
                // Keep the current window size.
                break;

            case InitialDisplay.Actual:
                ApplyActualSize(fmt);
                break;

            case InitialDisplay.FitHeight:
                ApplyFitHeight(fmt);
                break;

            case InitialDisplay.FullScreen:
                EnterFullScreen();
                break;
        }
    }

    private void ApplyActualSize(VideoFormat fmt)
    {
        ApplyActualSizeRaw(fmt.EffectiveDisplayWidth, fmt.EffectiveDisplayHeight);
    }

}
