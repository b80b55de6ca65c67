/*
 * Keeps Windows from sleeping (and, for video, from turning the display off) while playing, through
 * SetThreadExecutionState. The state belongs to the calling thread, so it is applied from the UI
 * thread; elsewhere than Windows it does nothing.
 */
using System.Runtime.InteropServices;

namespace MpcNe.Playback;

internal static class IdleSuppressor
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;

    /// <summary>Sets the calling thread's suppression to <paramref name="level"/>, replacing the previous one.</summary>
    public static void Apply(IdleSuppression level)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        uint flags = level switch
        {
            IdleSuppression.Sleep => EsContinuous | EsSystemRequired,
            IdleSuppression.DisplayAndSleep => EsContinuous | EsSystemRequired | EsDisplayRequired,
            _ => EsContinuous,
        };
        if (SetThreadExecutionState(flags) == 0)
        {
            Output.AsioDiagnosticLog.Line($"[idle] SetThreadExecutionState({level}) failed");
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
}
