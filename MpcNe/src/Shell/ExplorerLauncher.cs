/*
 * Opens a File Explorer window on the folder of a file with that file selected
 * (explorer.exe /select,"path"). Used by the About window's links to the runtime tools.
 */
using System.Diagnostics;

namespace MpcNe.Shell;

public static class ExplorerLauncher
{
    /// <summary>Shows <paramref name="path"/> selected in Explorer; false when Explorer could not be started.</summary>
    public static bool TryOpenAndSelect(string path)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = false,
            });
            return process is not null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
