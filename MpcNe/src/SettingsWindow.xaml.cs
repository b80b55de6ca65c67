using System.Windows;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback.Output;
using Microsoft.Win32;

namespace MpcNe;

public partial class SettingsWindow : Window
{
    private const int WarmupStepMs = 100;

    private readonly AppSettings _settings;
    private readonly int _originalDacMarginMs;

    public SettingsWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        _originalDacMarginMs = settings.AsioPostResetDacMarginMs;

        PopulateResampleRateCombo(settings.AsioResampleOutputSampleRate);

        ModeNativeRadio.IsChecked = settings.AsioPlaybackMode == AsioPlaybackMode.Native;
        ModeResampleRadio.IsChecked = settings.AsioPlaybackMode == AsioPlaybackMode.Resample;
        UpdateResampleRateComboEnabled();

        WarmupSlider.Value = Clamp(settings.AsioPostResetDacMarginMs);
        UpdateWarmupLabel();

        MusicFolderTextBox.Text = settings.MusicFolderPath ?? string.Empty;
        VideoFolderTextBox.Text = settings.VideoFolderPath ?? string.Empty;

        WarmupSlider.PreviewMouseLeftButtonDown += OnWarmupSliderPreviewMouseLeftButtonDown;
    }

    private void OnBrowseMusicFolderClick(object sender, RoutedEventArgs e)
    {
        BrowseFolderInto(MusicFolderTextBox, LocalizationService.L("Settings_Folders_MusicBrowseTitle"));
    }

    private void OnBrowseVideoFolderClick(object sender, RoutedEventArgs e)
    {
        BrowseFolderInto(VideoFolderTextBox, LocalizationService.L("Settings_Folders_VideoBrowseTitle"));
    }

    private void BrowseFolderInto(System.Windows.Controls.TextBox target, string title)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false,
        };
        if (!string.IsNullOrWhiteSpace(target.Text) && Directory.Exists(target.Text))
        {
            dialog.InitialDirectory = target.Text;
        }
        if (dialog.ShowDialog(this) == true)
        {
            target.Text = dialog.FolderName;
        }
    }

    private void PopulateResampleRateCombo(int currentRate)
    {
        ResampleRateCombo.Items.Clear();

        System.Windows.Controls.ComboBoxItem? currentItem = null;
        System.Windows.Controls.ComboBoxItem? fallback48kItem = null;
        string khzSuffix = LocalizationService.L("Unit_KHz");

        foreach (int rate in AsioAudioSink.ResampleRateOptions)
        {
            string label = rate % 1000 == 0
                ? $"{rate / 1000}{khzSuffix}"
                : $"{rate / 1000.0:0.#}{khzSuffix}";

            var item = new System.Windows.Controls.ComboBoxItem
            {
                Content = label,
                Tag = rate,
            };
            ResampleRateCombo.Items.Add(item);

            if (rate == currentRate)
            {
                currentItem = item;
            }
            if (rate == 48000)
            {
                fallback48kItem = item;
            }
        }

        // Match settings value; fall back to 48 kHz if a manually edited setting falls outside the option list.
        ResampleRateCombo.SelectedItem = currentItem ?? fallback48kItem ?? ResampleRateCombo.Items[0];
    }

    private void OnModeRadioChanged(object sender, RoutedEventArgs e)
    {
        UpdateResampleRateComboEnabled();
    }

    private void UpdateResampleRateComboEnabled()
    {
        bool resampleEnabled = ModeResampleRadio.IsChecked == true;
        ResampleRateSection.IsEnabled = resampleEnabled;
        ResampleRateSection.Opacity = resampleEnabled ? 1.0 : 0.5;
    }

    private void OnWarmupSliderValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateWarmupLabel();
    }

    private void OnWarmupSliderMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        int signOfDelta = Math.Sign(e.Delta);
        if (signOfDelta == 0)
        {
            return;
        }

        double newValue = WarmupSlider.Value + signOfDelta * WarmupStepMs;
        WarmupSlider.Value = Clamp((int)newValue);
        e.Handled = true;
    }

    private void OnWarmupSliderPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2)
        {
            return;
        }
        // Only a double click on the slider thumb (or one of its children) resets the value to the default.
        if (!(e.OriginalSource is System.Windows.Controls.Primitives.Thumb ||
            (e.OriginalSource is System.Windows.DependencyObject depObj &&
             FindAncestor<System.Windows.Controls.Primitives.Thumb>(depObj) != null)))
        {
            return;
        }

        WarmupSlider.Value = 1200;
        e.Handled = true;
    }

    /// <summary>
    /// <paramref name="start"/> or its nearest ancestor of type T, or null; walks the visual tree,
    /// and the logical tree from content elements (a Run has no visual parent).
    /// </summary>
    internal static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
    {
        DependencyObject? current = start;
        while (current is not null and not T)
        {
            current = current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }
        return current as T;
    }

    private void UpdateWarmupLabel()
    {
        WarmupValueLabel.Text = $"{(int)WarmupSlider.Value} {LocalizationService.L("Unit_Ms")}";
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        int warmupMs = Clamp((int)WarmupSlider.Value);
        _settings.AsioPostResetDacMarginMs = warmupMs;
        AsioAudioSink.PostResetDacMarginMs = warmupMs;

        AsioPlaybackMode mode = ModeResampleRadio.IsChecked == true
            ? AsioPlaybackMode.Resample
            : AsioPlaybackMode.Native;
        _settings.AsioPlaybackMode = mode;
        AsioAudioSink.PlaybackMode = mode;

        if (ResampleRateCombo.SelectedItem is System.Windows.Controls.ComboBoxItem selected &&
            selected.Tag is int rate)
        {
            _settings.AsioResampleOutputSampleRate = rate;
            AsioAudioSink.ResampleOutputSampleRate = rate;
        }

        _settings.MusicFolderPath = NormalizePathOrNull(MusicFolderTextBox.Text);
        _settings.VideoFolderPath = NormalizePathOrNull(VideoFolderTextBox.Text);

        _settings.Save();
        DialogResult = true;
        Close();
    }

    private static string? NormalizePathOrNull(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        return raw.Trim();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private static int Clamp(int value)
    {
        return Math.Clamp(value, 0, 3000);
    }
}
