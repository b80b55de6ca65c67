/*
 * Builds the output-device menus and switches audio output by replacing the media player. The
 * WASAPI Shared and Exclusive submenus are filled from active render endpoints, and the ASIO
 * submenu from the reported driver names. Each menu item carries an OutputSelection in its Tag and
 * is wired to the shared Checked/Unchecked handlers. Checking an item creates a sink, disposes the
 * old MediaPlayer, builds a new one on that sink, and reopens the current file or URL. When an
 * open fails for a device-related reason, output falls back to the WASAPI Shared default item, so
 * the menus must be populated first. _currentOutputItem, the _isSwitchingOutput re-entrancy guard
 * and the _outputSwitchInFlight flag are shared across these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using WpfMenuItem = System.Windows.Controls.MenuItem;

namespace MpcNe;

public partial class MainWindow
{
    /// <summary>
    /// Shows the active output in the status bar. ASIO shows the driver name alone, while WASAPI
    /// prefixes the mode label, e.g. "&lt;Shared label&gt; — Speakers".
    /// </summary>
    private void UpdateOutputDisplay()
    {
        var sel = _currentOutputItem?.Tag as OutputSelection;

        // With no current item, or one without an OutputSelection tag, the status is cleared
        // rather than left stale.
        if (sel is null)
        {
            OutputStatusItem.Content = string.Empty;
            return;
        }

        string display = sel.Kind switch
        {
            OutputKind.Asio => sel.DisplayName,
            OutputKind.WasapiShared => LocalizationService.L("Menu_Output_WasapiShared") + " — " + sel.DisplayName,
            OutputKind.WasapiExclusive => LocalizationService.L("Menu_Output_WasapiExclusive") + " — " + sel.DisplayName,
            _ => string.Empty,
        };

        // The fallback note is added only when the live sink is an exclusive sink that reports it
        // ended up in shared mode, so the status reflects the real mode, not the one requested.
        if (sel.Kind == OutputKind.WasapiExclusive
            && _player.Sink is WasapiExclusiveAudioSink exSink
            && exSink.FellBackToShared)
        {
            display += LocalizationService.L("OutputStatus_SharedFallback");
        }

        OutputStatusItem.Content = display;
    }

    /// <summary>
    /// Gives radio-button behaviour across all output submenus: exactly the given item ends up
    /// checked, compared by reference.
    /// </summary>
    private void SetCheckedAcrossOutputMenus(WpfMenuItem itemToCheck)
    {
        foreach (var m in AllOutputMenuItems())
        {
            m.IsChecked = ReferenceEquals(m, itemToCheck);
        }
    }

    /// <summary>
    /// Rebuilds both WASAPI submenus from scratch. Each one gets a "default device" item (Id null)
    /// first, then a separator, then one item per active endpoint. Each endpoint appears in both
    /// submenus.
    /// </summary>
    private void PopulateWasapiMenus()
    {
        OutputWasapiSharedMenu.Items.Clear();
        OutputWasapiExclusiveMenu.Items.Clear();

        string defaultLabel = LocalizationService.L("Menu_Output_WasapiDefault");
        AddOutputMenuItem(
            OutputWasapiSharedMenu,
            new OutputSelection(OutputKind.WasapiShared, Id: null, defaultLabel));
        // The default item is added before enumeration so it exists even if enumeration throws.
        // The fallback path looks this item up and throws when it is absent.
        OutputWasapiSharedMenu.Items.Add(new System.Windows.Controls.Separator());

        AddOutputMenuItem(
            OutputWasapiExclusiveMenu,
            new OutputSelection(OutputKind.WasapiExclusive, Id: null, defaultLabel));
        OutputWasapiExclusiveMenu.Items.Add(new System.Windows.Controls.Separator());

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // DeviceState == Active filters out Unplugged / Disabled / NotPresent.
            var render = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);

            // Collect (id, friendlyName, deviceDesc) first so the list can be sorted by
            // DeviceDesc with a tiebreaker on FriendlyName, giving a stable display order
            // regardless of the order Windows enumerates the devices in.
            var endpoints = new List<(string Id, string Friendly, string Desc)>();
            // Each MMDevice is disposed as soon as its strings are copied, so no COM device
            // objects outlive the loop.
            foreach (var device in render)
            {
                using (device)
                {
                    string desc;
                    // If reading the description throws, the device is still listed, with an empty
                    // description for sorting.
                    try { desc = device.DeviceFriendlyName ?? string.Empty; }
                    catch { desc = string.Empty; }

                    endpoints.Add((device.ID, device.FriendlyName, desc));
                }
            }

            // Orders by description first, then by friendly name. For example, two devices with
            // equal descriptions "X" are ordered "Headphones" before "Speakers".
            endpoints.Sort((a, b) =>
            {
                int primary = StringComparer.CurrentCulture.Compare(a.Desc, b.Desc);
                return primary != 0
                    ? primary
                    : StringComparer.CurrentCulture.Compare(a.Friendly, b.Friendly);
            });

            foreach (var (id, friendly, _) in endpoints)
            {
                AddOutputMenuItem(
                    OutputWasapiSharedMenu,
                    new OutputSelection(OutputKind.WasapiShared, id, friendly));
                AddOutputMenuItem(
                    OutputWasapiExclusiveMenu,
                    new OutputSelection(OutputKind.WasapiExclusive, id, friendly));
            }
        }
        catch (Exception ex)
        {
            // An enumeration failure is only logged, which leaves the menus with just their
            // default items.
            AsioDiagnosticLog.Line($"[WASAPI enum] failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Every output item, whatever its kind, routes through the same two handlers. Those handlers
    /// tell the items apart only through the OutputSelection in Tag.
    /// </summary>
    private void AddOutputMenuItem(WpfMenuItem parent, OutputSelection selection)
    {
        var item = new WpfMenuItem
        {
            Header = selection.DisplayName,
            Tag = selection,
            IsCheckable = true,
        };
        item.Checked += OnOutputItemChecked;
        item.Unchecked += OnOutputItemUnchecked;
        parent.Items.Add(item);
    }

    private void PopulateAsioMenu()
    {
        OutputAsioMenu.Items.Clear();

        string[] names = AsioAudioSink.GetDriverNames();
        // With no ASIO drivers, a single disabled placeholder is shown, so the submenu is never
        // empty and nothing selectable is offered.
        if (names.Length == 0)
        {
            var placeholder = new WpfMenuItem
            {
                Header = LocalizationService.L("Menu_Output_NoAsio"),
                IsEnabled = false,
            };
            OutputAsioMenu.Items.Add(placeholder);
            return;
        }

        // The reported driver order has no stable guarantee, so sort the display list
        // alphabetically (current culture) before adding items.
        var sorted = new List<string>(names);
        sorted.Sort(StringComparer.CurrentCulture);

        foreach (string name in sorted)
        {
            // For ASIO, the driver name serves as both the selection Id and the display text.
            AddOutputMenuItem(OutputAsioMenu, new OutputSelection(OutputKind.Asio, name, name));
        }
    }

    /// <summary>
    /// Runs when the user checks an output item. It rejects the click, or creates the new sink,
    /// moves the check mark, persists the choice and starts the asynchronous player swap.
    /// </summary>
    private void OnOutputItemChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Check-state changes made by this code itself set _isSwitchingOutput, so they must not
        // trigger another switch.
        if (_isSwitchingOutput)
        {
            return;
        }

        var item = (WpfMenuItem)sender;
        if (ReferenceEquals(_currentOutputItem, item))
        {
            return;
        }

        // While a switch is running or media is loading, the click is undone silently, so only one
        // player swap happens at a time.
        if (_outputSwitchInFlight || _player.State == PlaybackState.Loading)
        {
            AsioDiagnosticLog.Line($"[output switch] rejected: inFlight={_outputSwitchInFlight} state={_player.State}");
            _isSwitchingOutput = true;
            try { item.IsChecked = false; }
            finally { _isSwitchingOutput = false; }
            return;
        }

        var selection = item.Tag as OutputSelection;
        if (selection is null)
        {
            return;
        }

        IAudioSink newSink;
        try
        {
            // The sink is created before any state changes. If creation throws, the previous
            // output and player stay untouched and only the new item's check mark is reverted.
            newSink = selection.CreateSink();
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[output switch] CreateSink failed: {ex}");
            System.Windows.MessageBox.Show(
                this,
                LocalizationService.L("Error_OutputActivationFailed"),
                LocalizationService.L("Error_OutputTitle"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);

            _isSwitchingOutput = true;
            try { item.IsChecked = false; }
            finally { _isSwitchingOutput = false; }
            return;
        }

        // _currentOutputItem still points at the old item while it is unchecked. Without the
        // guard, OnOutputItemUnchecked would see it as current and check it again.
        _isSwitchingOutput = true;
        try
        {
            if (_currentOutputItem is not null)
            {
                _currentOutputItem.IsChecked = false;
            }

            _currentOutputItem = item;
        }
        finally
        {
            _isSwitchingOutput = false;
        }

        // The selection is saved and displayed before the reopen completes. If the reopen later
        // falls back, the fallback path saves and displays again.
        SaveOutputSelection();
        UpdateOutputDisplay();

        // The task is not awaited. SwitchOutputAsync sets _outputSwitchInFlight before its first
        // await, so the flag is already true when this handler returns and blocks further clicks.
        _ = SwitchOutputAsync(newSink, item);
    }

    /// <summary>
    /// Keeps one output always selected: unchecking the current item by clicking it again is
    /// reversed, while unchecking any other item needs no action.
    /// </summary>
    private void OnOutputItemUnchecked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_isSwitchingOutput)
        {
            return;
        }

        var item = (WpfMenuItem)sender;
        // If the user unchecked the currently active item without picking another, re-check it.
        if (ReferenceEquals(_currentOutputItem, item))
        {
            _isSwitchingOutput = true;
            try { item.IsChecked = true; }
            finally { _isSwitchingOutput = false; }
        }
    }

    /// <summary>
    /// Wraps the swap so that _outputSwitchInFlight is cleared even if the core throws.
    /// </summary>
    private async Task SwitchOutputAsync(IAudioSink newSink, WpfMenuItem menuItem)
    {
        _outputSwitchInFlight = true;
        try
        {
            await SwitchOutputCoreAsync(newSink, menuItem);
        }
        finally
        {
            _outputSwitchInFlight = false;
        }
    }

    /// <summary>
    /// Tears down the current player and builds a new one on newSink, then reopens whatever was
    /// loaded. Position and playing state are captured first because they cannot be read after
    /// Dispose.
    /// </summary>
    private async Task SwitchOutputCoreAsync(IAudioSink newSink, WpfMenuItem menuItem)
    {
        string? path = _player.CurrentPath;
        string? originUrl = _player.CurrentOriginUrl;
        var wasState = _player.State;
        // Paused counts as loaded, so it gets stopped, but only Playing resumes afterwards. A
        // paused file is therefore reopened and left not playing.
        bool wasPlaying = wasState is PlaybackState.Playing or PlaybackState.Paused;
        bool resumePlayback = wasState == PlaybackState.Playing;

        if (wasPlaying)
        {
            _player.Stop();
        }

        // The position timer is stopped so it does not poll the player that is about to be
        // disposed.
        _positionTimer.Stop();

        // Handlers are detached before Dispose, so events raised by the old player during teardown
        // do not reach the window.
        _player.StateChanged -= OnPlayerStateChanged;
        _player.MediaOpened -= OnPlayerMediaOpened;
        _player.Seeked -= OnPlayerSeeked;
        _player.MediaEnded -= OnPlayerMediaEnded;
        _player.ErrorOccurred -= OnPlayerError;
        _player.Dispose();

        _player = new MediaPlayer(newSink, _videoRenderer);
        // The new player starts from the saved volume rather than reading it from the disposed
        // instance.
        _player.Volume = _settings.Volume;

        _player.StateChanged += OnPlayerStateChanged;
        _player.MediaOpened += OnPlayerMediaOpened;
        _player.Seeked += OnPlayerSeeked;
        _player.MediaEnded += OnPlayerMediaEnded;
        _player.ErrorOccurred += OnPlayerError;

        UpdateStateDisplay();

        // A URL origin takes priority over the local path. When neither is set, the new player is
        // simply left idle on the new sink.
        if (originUrl is not null)
        {
            await ReopenUrlOnCurrentSinkAsync(originUrl, menuItem, resumePlayback);
        }
        else if (path is not null)
        {
            try
            {
                await _player.OpenAsync(path);
                if (resumePlayback)
                {
                    _player.Play();
                }
            }
            catch (Exception ex)
            {
                // An open failure on the new sink goes to the fallback logic with this menu item,
                // which is now _currentOutputItem.
                await HandleOutputFailureAndFallbackAsync(menuItem, ex, path, resumePlayback);
            }
        }
    }

    /// <summary>
    /// Reopens the current media on the existing player and sink. Unlike an output switch, the
    /// player is not replaced, and resumePlayback comes from the caller.
    /// </summary>
    private async Task ReopenCurrentForSettingsAsync(bool resumePlayback)
    {
        string? path = _player.CurrentPath;
        // Without a current path nothing is reopened, even if an origin URL is recorded.
        if (path is null)
        {
            return;
        }

        string? originUrl = _player.CurrentOriginUrl;
        var wasState = _player.State;
        bool wasPlaying = wasState is PlaybackState.Playing or PlaybackState.Paused;

        if (wasPlaying)
        {
            _player.Stop();
        }

        // URL media is reopened through the current output item. Without one, the URL cannot be
        // reopened and a generic error is shown.
        if (originUrl is not null)
        {
            var current = _currentOutputItem;
            if (current is not null)
            {
                await ReopenUrlOnCurrentSinkAsync(originUrl, current, resumePlayback);
            }
            else
            {
                AsioDiagnosticLog.Line($"[settings reopen] no current output item, cannot reopen URL '{originUrl}'");
                System.Windows.MessageBox.Show(
                    this,
                    LocalizationService.L("Error_OpenFailed"),
                    LocalizationService.L("Error_OutputTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            return;
        }

        try
        {
            await _player.OpenAsync(path);
            if (resumePlayback)
            {
                _player.Play();
            }
        }
        catch (Exception ex)
        {
            // Local file failures use the same fallback handling, which needs the current item to
            // compare against the shared default.
            var current = _currentOutputItem;
            if (current is not null)
            {
                await HandleOutputFailureAndFallbackAsync(current, ex, path, resumePlayback);
            }
            else
            {
                AsioDiagnosticLog.Line($"[settings reopen] no current output item: {ex}");
                System.Windows.MessageBox.Show(
                    this,
                    LocalizationService.L("Error_OpenFailed"),
                    LocalizationService.L("Error_OutputTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Handle a sink open / stream / AddSamples failure. Shows a brief localized failure
    /// note and auto-falls back to WASAPI Shared default when possible. If the current
    /// item IS the shared default, no fallback.
    /// Returns true if a fallback item caused reopen to succeed.
    /// </summary>
    private async Task<bool> HandleOutputFailureAndFallbackAsync(
        WpfMenuItem failedItem,
        Exception ex,
        string path,
        bool autoPlayOnSuccess,
        string? audioPath = null,
        string? originUrl = null)
    {
        // Every failure is logged in full before it is classified, including those that end up
        // being ignored.
        AsioDiagnosticLog.Line($"[sink failure] '{failedItem.Header}': {ex.GetType().Name}: {ex.Message}");
        AsioDiagnosticLog.Line($"[sink failure] stack: {ex}");

        // A newer OpenAsync call superseded this one (user deliberately clicked another
        // file or URL while this was mid-flight). Not an output-device failure: surface
        // nothing, do not fall back, and do not touch the current sink.
        if (ex is MediaOpenSupersededException)
        {
            AsioDiagnosticLog.Line($"[sink failure] open superseded by a newer open request — ignored");
            return false;
        }

        // The checks run in order: superseded open, missing FFmpeg libraries, no audio stream,
        // content open failure. Each is treated as not being the device's fault, so it returns
        // false and leaves the sink and menus untouched.
        if (!FFmpegInitializer.HasBundledLibraries() && IsFFmpegBindingFailure(ex))
        {
            AsioDiagnosticLog.Line($"[sink failure] FFmpeg DLLs missing from EXE folder — not an output-device failure");
            System.Windows.MessageBox.Show(
                this,
                LocalizationService.L("Error_FFmpegMissing"),
                LocalizationService.L("Error_OpenFileTitle"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return false;
        }

        if (IsNoAudioStreamFailure(ex))
        {
            AsioDiagnosticLog.Line($"[sink failure] no audio stream in file — not an output-device failure");
            System.Windows.MessageBox.Show(
                this,
                LocalizationService.L("Error_NoAudioStream")
                    + (string.IsNullOrEmpty(path) ? string.Empty : "\n" + path),
                LocalizationService.L("Error_OpenFileTitle"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return false;
        }
        if (IsMediaSourceOpenFailure(ex))
        {
            AsioDiagnosticLog.Line($"[sink failure] media source open failed (content) — not an output-device failure");
            System.Windows.MessageBox.Show(
                this,
                LocalizationService.L("Error_OpenFailed")
                    + (string.IsNullOrEmpty(path) ? string.Empty : "\n" + path),
                LocalizationService.L("Error_OpenFileTitle"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            return false;
        }

        // The lookup target is the shared default item created by PopulateWasapiMenus, identified
        // by WASAPI Shared kind and a null Id.
        var sharedDefaultSelection = new OutputSelection(
            OutputKind.WasapiShared,
            Id: null,
            DisplayName: LocalizationService.L("Menu_Output_WasapiDefault"));

        var fallbackItem = FindMenuItemForSelection(sharedDefaultSelection)
            ?? throw new InvalidOperationException("WASAPI shared menu missing default item.");

        // When the failing output already is the shared default, there is nothing to fall back to.
        // Only a plain error is shown and false is returned.
        bool failedIsFallback = ReferenceEquals(failedItem, fallbackItem);

        string failedDescription = failedItem.Header?.ToString() ?? "(unknown)";
        // For other outputs, the message names the failed item by its menu header, then announces
        // the fallback.
        string failureMessage = failedIsFallback
            ? LocalizationService.L("Error_OpenFailed")
            : string.Format(LocalizationService.L("Error_SinkFailedFallback"), failedDescription);

        System.Windows.MessageBox.Show(
            this,
            failureMessage,
            LocalizationService.L("Error_OutputTitle"),
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);

        if (failedIsFallback)
        {
            return false;
        }

        var fallbackSink = new WasapiSharedAudioSink();

        // The menu state moves to the fallback under the guard, so the Checked/Unchecked handlers
        // do not start a second switch.
        _isSwitchingOutput = true;
        try
        {
            failedItem.IsChecked = false;
            SetCheckedAcrossOutputMenus(fallbackItem);
            _currentOutputItem = fallbackItem;
        }
        finally
        {
            _isSwitchingOutput = false;
        }

        // The player is replaced the same way as in SwitchOutputCoreAsync, without a prior Stop,
        // and the new player is created on a fresh shared-mode sink.
        _player.StateChanged -= OnPlayerStateChanged;
        _player.MediaOpened -= OnPlayerMediaOpened;
        _player.Seeked -= OnPlayerSeeked;
        _player.MediaEnded -= OnPlayerMediaEnded;
        _player.ErrorOccurred -= OnPlayerError;
        _player.Dispose();

        _player = new MediaPlayer(fallbackSink, _videoRenderer);
        _player.Volume = _settings.Volume;

        _player.StateChanged += OnPlayerStateChanged;
        _player.MediaOpened += OnPlayerMediaOpened;
        _player.Seeked += OnPlayerSeeked;
        _player.MediaEnded += OnPlayerMediaEnded;
        _player.ErrorOccurred += OnPlayerError;

        // The fallback is persisted, so the next start uses the shared default instead of the
        // failed device.
        SaveOutputSelection();
        UpdateStateDisplay();
        UpdateOutputDisplay();

        // With an empty path, the output is still switched but nothing is reopened, so the method
        // returns false.
        if (!string.IsNullOrEmpty(path))
        {
            try
            {
                // audioPath defaults to path, and originUrl is passed through, so a URL or
                // separate-audio open is repeated on the fallback sink.
                await _player.OpenAsync(path, audioPath ?? path, null, null, originUrl, null, null);
                if (autoPlayOnSuccess)
                {
                    _player.Play();
                }
                return true;
            }
            catch (MediaOpenSupersededException)
            {
                AsioDiagnosticLog.Line($"[sink failure] fallback reopen superseded by a newer open request — ignored");
                // If a newer open overtook the fallback reopen, the fallback sink stays selected
                // and no error is shown.
                return false;
            }
            catch (Exception fallbackEx)
            {
                AsioDiagnosticLog.Line($"[sink failure] fallback also failed: {fallbackEx.Message}");
                System.Windows.MessageBox.Show(
                    this,
                    LocalizationService.L("Error_OpenFailed"),
                    LocalizationService.L("Error_OutputTitle"),
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
        }

        return false;
    }
}
