/*
 * Builds an about dialog that shows the app version and icon, then a status list for .NET, FFmpeg,
 * yt-dlp and Deno, filled from probes run while the window is being constructed.
 * BuildRuntimeStatus appends children to RuntimeStatusPanel in a fixed order: status sections,
 * then the update channel selector, then the install button. Each section is a glyph and label row
 * followed by indented gray detail lines; a missing tool also lists the locations searched and a
 * ReadMe link. The channel selector writes to the shared AppSettings and saves it, and the install
 * button reads that setting to compose a PowerShell script that runs in its own console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Shell;

namespace MpcNe;

public partial class AboutWindow : Window
{
    /// <summary>
    /// Display text only; the website link's real target is set separately in the constructor, so
    /// the two must be kept in step by hand.
    /// </summary>
    private const string WebsiteDisplay = "mediaplayer.example";
    /// <summary>
    /// Pack URI into the application's own resources; LoadBestIconFrame throws if nothing is found
    /// there.
    /// </summary>
    private const string AppIconResourceUri = "pack://application:,,,/MPC-NE.ico";
    private const string GlyphOk = "✓";
    private const string GlyphWarn = "⚠";

    /// <summary>
    /// Stored in a Hyperlink's Tag so the click handler knows whether to select a file in Explorer
    /// or open a directory.
    /// </summary>
    private readonly record struct PathLinkTarget(string Path, bool SelectFile);

    private static readonly System.Windows.Media.Brush GlyphOkBrush = System.Windows.Media.Brushes.Green;
    private static readonly System.Windows.Media.Brush GlyphWarnBrush = System.Windows.Media.Brushes.Orange;

    /// <summary>
    /// The icon frame whose pixel width is nearest this value is shown, e.g. a target of 64.
    /// </summary>
    public const double AppIconDisplaySize = 64;

    /// <summary>
    /// Detail lines sit 24 DIP in and sub-details such as searched locations sit 40 DIP in, one
    /// step deeper.
    /// </summary>
    private const double DetailIndentLeft = 24;
    private const double SubDetailIndentLeft = 40;
    private const double SectionTopGapDip = 12;
    private const double UpdateChannelComboMinWidth = 160;
    private const double UpdateChannelLabelGapDip = 8;

    /// <summary>
    /// Rebuilds $env:PATH from the machine and user values so that yt-dlp, just installed by winget
    /// in the same session, can be called by name on the next step.
    /// </summary>
    private const string RefreshPathStatement =
        "$env:PATH = [Environment]::GetEnvironmentVariable('PATH','Machine') + ';' + [Environment]::GetEnvironmentVariable('PATH','User')";

    /// <summary>
    /// Shared settings: the channel combo changes and saves it, and the install handler reads it
    /// when clicked.
    /// </summary>
    private readonly AppSettings _settings;

    public AboutWindow(AppSettings settings)
    {
        // Must run first because VersionText, WebsiteLink and the other named elements are created
        // here.
        InitializeComponent();
        _settings = settings;
        VersionText.Text = Localization.LocalizationService.L("About_VersionPrefix")
                           + " " + GetAppVersion();
        WebsiteLink.NavigateUri = new Uri("https://mediaplayer.example/");
        WebsiteRun.Text = WebsiteDisplay;
        AppIconImage.Source = LoadBestIconFrame((int)AppIconDisplaySize);
        // The constructor does not return until every probe inside this call has returned.
        BuildRuntimeStatus();
    }

    private void BuildRuntimeStatus()
    {
        // The .NET row is always shown with the OK glyph and no top gap because it is the first
        // row of the panel.
        AppendStatusSection(
            GlyphOk,
            GlyphOkBrush,
            Localization.LocalizationService.L("About_Runtime_DotNetLabel"),
            topMargin: 0,
            details: [NewDetail(RuntimeInformation.FrameworkDescription)]);

        AppendFFmpegSection();

        // Each probe result supplies Detected, Version, ResolvedPath and SearchedLocations to the
        // same section builder.
        var ytdlp = YtdlpResolver.Probe();
        AppendRuntimeProbeSection(
            Localization.LocalizationService.L("About_Runtime_YtdlpLabel"),
            ytdlp.Detected,
            ytdlp.Version,
            ytdlp.ResolvedPath,
            ytdlp.SearchedLocations,
            Localization.LocalizationService.L("About_Runtime_YtdlpMissing"));

        var deno = DenoResolver.Probe();
        AppendRuntimeProbeSection(
            Localization.LocalizationService.L("About_Runtime_DenoLabel"),
            deno.Detected,
            deno.Version,
            deno.ResolvedPath,
            deno.SearchedLocations,
            Localization.LocalizationService.L("About_Runtime_DenoMissing"));

        // Appended after the sections so the selector and the button sit at the bottom of the
        // panel.
        AppendUpdateChannelSelector();
        AppendInstallUrlToolsButton();
    }

    private void AppendFFmpegSection()
    {
        var ffmpeg = FFmpegInitializer.Probe();
        AppendRuntimeProbeSection(
            Localization.LocalizationService.L("About_Runtime_FFmpegLabel"),
            ffmpeg.Detected,
            ffmpeg.Version,
            ffmpeg.ResolvedPath,
            ffmpeg.SearchedLocations,
            Localization.LocalizationService.L("About_Runtime_FFmpegMissing"));
    }

    private void AppendUpdateChannelSelector()
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(DetailIndentLeft, SectionTopGapDip, 0, 0),
        };
        row.Children.Add(new TextBlock
        {
            Text = Localization.LocalizationService.L("About_Runtime_UpdateChannelLabel"),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, UpdateChannelLabelGapDip, 0),
        });

        var combo = new ComboBox { MinWidth = UpdateChannelComboMinWidth };
        // One item per enum value, with the value kept in Tag for the handler; if the saved value
        // matches no item, nothing is selected.
        foreach (YtdlpUpdateChannel channel in Enum.GetValues<YtdlpUpdateChannel>())
        {
            var item = new ComboBoxItem
            {
                Content = Localization.LocalizationService.L(UpdateChannelLabelKey(channel)),
                Tag = channel,
            };
            combo.Items.Add(item);
            if (channel == _settings.YtdlpUpdateChannel)
                combo.SelectedItem = item;
        }

        // Subscribed only after the loop, so setting SelectedItem during population does not
        // trigger a save.
        combo.SelectionChanged += OnUpdateChannelSelectionChanged;
        row.Children.Add(combo);
        RuntimeStatusPanel.Children.Add(row);
    }

    private void OnUpdateChannelSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a cleared selection or an item without a channel in its Tag.
        if (sender is not ComboBox combo
            || combo.SelectedItem is not ComboBoxItem item
            || item.Tag is not YtdlpUpdateChannel picked)
            return;

        // Skips the save when the pick equals the stored value.
        if (picked == _settings.YtdlpUpdateChannel)
            return;

        _settings.YtdlpUpdateChannel = picked;
        _settings.Save();
    }

    /// <summary>
    /// Any channel other than Nightly maps to the stable label; UpdateToArguments below follows the
    /// same rule.
    /// </summary>
    private static string UpdateChannelLabelKey(YtdlpUpdateChannel channel)
        => channel == YtdlpUpdateChannel.Nightly
            ? "About_Runtime_UpdateChannelNightly"
            : "About_Runtime_UpdateChannelStable";

    private static string UpdateToArguments(YtdlpUpdateChannel channel)
        => channel == YtdlpUpdateChannel.Nightly
            ? "--update-to nightly@latest"
            : "--update-to stable@latest";

    /// <summary>
    /// Inside a PowerShell single-quoted string a doubled quote is a literal quote, e.g. O'Neil
    /// becomes O''Neil.
    /// </summary>
    private static string EscapePowerShellLiteral(string value)
        => value.Replace("'", "''", StringComparison.Ordinal);

    private void AppendInstallUrlToolsButton()
    {
        var button = new Button
        {
            Content = Localization.LocalizationService.L("About_Runtime_InstallUrlToolsButton"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(DetailIndentLeft, SectionTopGapDip, 0, 0),
            Padding = new Thickness(SectionTopGapDip, 4, SectionTopGapDip, 4),
        };
        button.Click += OnInstallUrlToolsClick;
        RuntimeStatusPanel.Children.Add(button);
    }

    private void OnInstallUrlToolsClick(object sender, RoutedEventArgs e)
    {
        // Deno is probed again at click time: upgrade if it is detected, install otherwise.
        string DenoCmd() => DenoResolver.Probe().Detected
            ? "winget upgrade --id DenoLand.Deno --silent --include-unknown --accept-package-agreements --accept-source-agreements"
            : "winget install --id DenoLand.Deno --silent --skip-dependencies --accept-package-agreements --accept-source-agreements";

        // If yt-dlp is detected, its resolved path is run through the call operator & inside
        // single quotes; otherwise it is installed with winget, PATH is refreshed, and it is then
        // run by name with the channel arguments.
        IReadOnlyList<string> YtdlpSteps(YtdlpUpdateChannel channel)
        {
            string updateToArgs = UpdateToArguments(channel);
            var probe = YtdlpResolver.Probe();
            return probe.Detected
                ? ["& '" + EscapePowerShellLiteral(probe.ResolvedPath) + "' " + updateToArgs]
                : [
                    "winget install --id yt-dlp.yt-dlp --silent --skip-dependencies --accept-package-agreements --accept-source-agreements",
                    RefreshPathStatement,
                    "yt-dlp " + updateToArgs,
                ];
        }

        // The localized confirm message is used as a format string and filled with the current
        // channel's label.
        string channelLabel = Localization.LocalizationService.L(UpdateChannelLabelKey(_settings.YtdlpUpdateChannel));
        string confirmMessage = string.Format(
            Localization.LocalizationService.L("About_Runtime_InstallUrlToolsConfirmMessage"),
            channelLabel);
        if (MessageBox.Show(
                this,
                confirmMessage,
                Localization.LocalizationService.L("About_Runtime_InstallUrlToolsConfirmTitle"),
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question)
            != MessageBoxResult.OK)
            return;

        // The lines are later joined with "; " into a single command, so each entry must be a
        // complete PowerShell statement.
        var lines = new List<string>
        {
            "Write-Host '=== yt-dlp ===' -ForegroundColor Cyan",
        };
        lines.AddRange(YtdlpSteps(_settings.YtdlpUpdateChannel));
        lines.Add("Write-Host ''; Write-Host '=== Deno ===' -ForegroundColor Cyan");
        lines.Add(DenoCmd());

        // Escaped because the hint is embedded in a single-quoted Write-Host string below.
        string restartHint = EscapePowerShellLiteral(
            Localization.LocalizationService.L("About_Runtime_InstallUrlToolsRestartHint"));
        // Read-Host keeps the console open until Enter is pressed, so the output can be read.
        string script = string.Join("; ", lines.Concat(new[]
        {
            "Write-Host ''; Write-Host '" + restartHint + "' -ForegroundColor Green",
            "Read-Host 'Press Enter to close'",
        }));

        // The whole script follows -Command inside double quotes; -NoProfile skips the user's
        // profile, and the execution policy is bypassed for this process only.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + script + "\"",
            UseShellExecute = true,
        });
    }

    /// <summary>
    /// Turns one probe result into a status section with either the OK or the warning glyph.
    /// </summary>
    private void AppendRuntimeProbeSection(
        string label,
        bool detected,
        string? version,
        string? resolvedPath,
        IReadOnlyList<string> searchedLocations,
        string missingMessage)
    {
        // A detected tool shows its version and path only when they are non-empty, so a section
        // may show the label alone.
        if (detected)
        {
            var details = new List<UIElement>();
            if (!string.IsNullOrEmpty(version))
                details.Add(NewDetail(version));
            if (!string.IsNullOrEmpty(resolvedPath))
                details.Add(NewPathDetail(resolvedPath));
            AppendStatusSection(GlyphOk, GlyphOkBrush, label, SectionTopGapDip, details);
            return;
        }

        // A missing tool shows the message, a spacer, a "searched" heading with each location
        // indented deeper, a spacer, and the how-to-get heading with a ReadMe link; an empty
        // location list leaves the heading with nothing under it.
        var missingDetails = new List<UIElement>
        {
            NewDetail(missingMessage),
            NewSpacer(),
            NewDetail(Localization.LocalizationService.L("About_Runtime_SearchedPrefix")),
        };
        foreach (string searched in searchedLocations)
            missingDetails.Add(NewSubDetail(searched));
        missingDetails.Add(NewSpacer());
        missingDetails.Add(NewDetail(Localization.LocalizationService.L("About_Runtime_HowToGetPrefix")));
        missingDetails.Add(NewHowToGetLink());

        AppendStatusSection(GlyphWarn, GlyphWarnBrush, label, SectionTopGapDip, missingDetails);
    }

    /// <summary>
    /// The header row and the details are added as siblings directly in RuntimeStatusPanel, so the
    /// order of calls sets the display order.
    /// </summary>
    private void AppendStatusSection(
        string glyph,
        System.Windows.Media.Brush glyphBrush,
        string label,
        double topMargin,
        IEnumerable<UIElement> details)
    {
        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, topMargin, 0, 0),
        };
        row.Children.Add(new TextBlock
        {
            Text = glyph,
            Foreground = glyphBrush,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 8, 0),
        });
        row.Children.Add(new TextBlock { Text = label });
        RuntimeStatusPanel.Children.Add(row);

        foreach (UIElement detail in details)
            RuntimeStatusPanel.Children.Add(detail);
    }

    private static TextBlock NewDetail(string text) => new()
    {
        Text = text,
        Foreground = System.Windows.Media.Brushes.Gray,
        Margin = new Thickness(DetailIndentLeft, 0, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// An existing file becomes a link that selects it in Explorer, and an existing directory a
    /// link that opens it; any other path stays plain gray text. The link shows a localized
    /// caption, and the full path appears as the tooltip.
    /// </summary>
    private TextBlock NewPathDetail(string path)
    {
        // 実ファイルかディレクトリのみリンク化 (yt-dlp 等)。それ以外はプレーン表示。
        string? linkTarget = null;
        bool selectFile = false;
        if (!string.IsNullOrEmpty(path))
        {
            if (File.Exists(path)) { linkTarget = path; selectFile = true; }
            else if (Directory.Exists(path)) { linkTarget = path; selectFile = false; }
        }
        if (linkTarget == null)
            return NewDetail(path);

        var block = new TextBlock
        {
            Margin = new Thickness(DetailIndentLeft, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        var link = new Hyperlink(new Run(Localization.LocalizationService.L("About_Runtime_OpenInstallFolder")))
        {
            Tag = new PathLinkTarget(linkTarget, selectFile),
            ToolTip = path,
        };
        link.Click += OnRuntimePathLinkClick;
        block.Inlines.Add(link);
        return block;
    }

    /// <summary>
    /// A file is selected through ExplorerLauncher and a directory is opened through the shell;
    /// either failure is only logged, and the user sees no message.
    /// </summary>
    private void OnRuntimePathLinkClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Hyperlink link)
            return;
        if (link.Tag is not PathLinkTarget target)
            return;

        if (target.SelectFile)
        {
            if (!ExplorerLauncher.TryOpenAndSelect(target.Path))
                AsioDiagnosticLog.Line($"[DiagAbout] open runtime path failed for '{target.Path}'");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = target.Path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[DiagAbout] open runtime path failed for '{target.Path}': {ex.Message}");
        }
    }

    private static TextBlock NewSubDetail(string text) => new()
    {
        Text = text,
        Foreground = System.Windows.Media.Brushes.Gray,
        Margin = new Thickness(SubDetailIndentLeft, 0, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Blank 6 DIP gap between groups of detail lines.
    /// </summary>
    private static UIElement NewSpacer() => new System.Windows.Controls.Border { Height = 6 };

    /// <summary>
    /// Reuses the website handler, which opens the URI through the shell.
    /// </summary>
    private TextBlock NewHowToGetLink()
    {
        // ReadMe の requirements アンカーへ直接飛ばす。
        const string url = "https://mediaplayer.example/software/MPC-NE_ReadMe.html#requirements";
        var block = new TextBlock
        {
            Margin = new Thickness(SubDetailIndentLeft, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        };
        var link = new Hyperlink(new Run(Localization.LocalizationService.L("About_Runtime_OpenReadMe")))
        {
            NavigateUri = new Uri(url),
        };
        link.RequestNavigate += OnWebsiteLinkRequestNavigate;
        block.Inlines.Add(link);
        return block;
    }

    /// <summary>
    /// Pick the icon frame whose pixel width is closest to <paramref name="targetPx"/>.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource LoadBestIconFrame(int targetPx)
    {
        var uri = new Uri(AppIconResourceUri);
        // Fails loudly with InvalidOperationException instead of returning null when the resource
        // is missing.
        var info = Application.GetResourceStream(uri)
            ?? throw new InvalidOperationException($"Missing icon resource: {AppIconResourceUri}");
        using Stream stream = info.Stream;
        // OnLoad caches the pixels, so the frames stay usable after the using statement disposes
        // the stream.
        var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(
            stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        // Nearest width wins and ties go to the larger frame: with a target of 64, frames of 48
        // and 80 are both 16 away, so 80 is chosen. First throws if the icon has no frames.
        return decoder.Frames
            .OrderBy(f => Math.Abs(f.PixelWidth - targetPx))
            .ThenByDescending(f => f.PixelWidth)
            .First();
    }

    /// <summary>
    /// Prefers the informational version and falls back to the assembly version.
    /// </summary>
    private static string GetAppVersion()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        string? info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrEmpty(info))
        {
            // Drop the "+<build metadata>" suffix
            int plusIdx = info.IndexOf('+');
            // For example, "1.4.0+abc" becomes "1.4.0", and a string without '+' is returned
            // unchanged.
            return plusIdx < 0 ? info : info[..plusIdx];
        }

        // 1.2.3 (strip Build + Revision)
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    private void OnWebsiteLinkRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the URI with its default handler through the shell; setting Handled stops the
        // Hyperlink from navigating on its own.
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true,
        });
        e.Handled = true;
    }

    /// <summary>
    /// Handler for the close button.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
