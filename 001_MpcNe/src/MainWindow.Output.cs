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
    /// The first output menu item of <paramref name="kind"/>. With <paramref name="substring"/>,
    /// only an item whose ASIO driver name / WASAPI device name contains it (null when none does);
    /// without, for ASIO a preferred driver first, for WASAPI the default device.
    /// </summary>
    private MenuItem? FindFirstMenuItemForKind(OutputKind kind, string? substring)
    {
        var root = kind switch
        {
            OutputKind.Asio => OutputAsioMenu,
            OutputKind.WasapiExclusive => OutputWasapiExclusiveMenu,
            _ => OutputWasapiSharedMenu,
        };
        var items = EnumerateOutputMenuItems(root)
            .Where(item => item.Tag is OutputSelection sel && sel.Kind == kind)
            .ToList();

        if (substring is not null)
        {
            return items.FirstOrDefault(item => item.Tag is OutputSelection sel
                && sel.Id is not null
                && (kind == OutputKind.Asio ? sel.Id : sel.DisplayName).Contains(substring, StringComparison.OrdinalIgnoreCase));
        }

        if (kind == OutputKind.Asio)
        {
            foreach (var prefer in PreferredAsioDriverSubstrings)
            {
                var preferred = items.FirstOrDefault(item => item.Tag is OutputSelection { Id: { } id }
                    && id.Contains(prefer, StringComparison.OrdinalIgnoreCase));
                if (preferred is not null)
                {
                    return preferred;
                }
            }
        }
        return items.FirstOrDefault();
    }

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
