/*
 * Output choices made from code rather than the menu: the ASIO drivers preferred when nothing is
 * saved, the first output item of a kind (optionally matching a driver / device name substring),
 * and the switch to a given output item that the command-line auto-play and the sequence run use.
 */
using System.Windows.Controls;
using MpcNe.Configuration;
using MpcNe.Playback.Output;

namespace MpcNe;

public partial class MainWindow
{
    /// <summary>
    /// Name parts of ASIO drivers that are picked, in this order, when no output is saved: the
    /// hardware makers' own drivers, not the generic wrappers (ASIO4ALL, FlexASIO) over WASAPI.
    /// </summary>
    private static readonly string[] PreferredAsioDriverSubstrings =
    [
        "RME",
        "Fireface",
        "Yamaha Steinberg",
        "Focusrite",
        "MOTU",
    ];

    /// <summary>
    /// The menu item of <see cref="FindFirstSelectionForKind"/>'s output, null when there is none.
    /// That reads the same <paramref name="substring"/> the callers pass (--asio-driver /
    /// --wasapi-device) and, without one, prefers <see cref="PreferredAsioDriverSubstrings"/>.
    /// </summary>
    private MenuItem? FindFirstMenuItemForKind(OutputKind kind, string? substring) =>
        FindFirstSelectionForKind(kind) is { } selection ? FindMenuItemForSelection(selection) : null;

    /// <summary>
    /// Switches the player to the output of <paramref name="item"/> and checks it in the menus, as
    /// picking it there does, without saving it as the user's choice (a command-line or test run).
    /// </summary>
    private async Task SwitchOutputAsync(MenuItem item)
    {
        if (item.Tag is not OutputSelection selection)
        {
            return;
        }

        IAudioSink sink;
        try
        {
            sink = selection.CreateSink();
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[output switch] CreateSink for {selection.Kind}/{selection.Id ?? "(default)"} failed: {ex}");
            return;
        }

        _isSwitchingOutput = true;
        try
        {
            SetCheckedAcrossOutputMenus(item);
            _currentOutputItem = item;
        }
        finally
        {
            _isSwitchingOutput = false;
        }

        AsioDiagnosticLog.Line($"[output switch] to {selection.Kind} ({selection.DisplayName})");
        UpdateOutputDisplay();
        await SwitchOutputAsync(sink, item);
        UpdateOutputDisplay();
    }
}
