/*
 * The player's diagnostic log: one timestamped text file in the user data folder, shared by every
 * thread of the process. The first instance begins a new log with StartSession; a second instance
 * or a probe run appends to the running one with ContinueSession. A line that cannot be written
 * (the folder is gone, another process holds the file) is dropped rather than thrown, so logging
 * never breaks playback.
 */
using System.Diagnostics;
using MpcNe.Configuration;

namespace MpcNe.Playback.Output;

public static class AsioDiagnosticLog
{
    private const string FileName = "diagnostic.log";
    private static readonly object s_lock = new();

    public static string FilePath => Path.Combine(AppSettings.AppDataDirectory, FileName);

    /// <summary>Begins a new log, replacing the previous session's file.</summary>
    public static void StartSession() => Begin(append: false);

    /// <summary>Appends to the running log (second instance, probe run).</summary>
    public static void ContinueSession() => Begin(append: true);

    public static void Header(string title) => Line($"==== {title} ====");

    public static void Line(string message)
    {
        var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId,3}] {message}{Environment.NewLine}";
        lock (s_lock)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.AppDataDirectory);
                File.AppendAllText(FilePath, text);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The line is lost; the log must not take playback down with it.
            }
        }
    }

    private static void Begin(bool append)
    {
        lock (s_lock)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.AppDataDirectory);
                if (!append)
                {
                    File.WriteAllText(FilePath, string.Empty);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return;
            }
        }

        using var process = Process.GetCurrentProcess();
        Header($"{(append ? "Session continued" : "Session started")} pid={process.Id} {Environment.OSVersion}");
    }
}
