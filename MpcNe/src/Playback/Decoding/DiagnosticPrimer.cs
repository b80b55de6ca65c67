using System.Threading.Channels;
using MpcNe.Playback.Output;

namespace MpcNe.Playback.Decoding;

/// <summary>
/// Diagnostic instrumentation only: bound the wait for a producer's
/// first decoded unit so we can see *whether* it genuinely never produced
/// first data, or whether it was simply still waiting (a slow first seek/open on
/// cold media). Only logs the outcome; applies no recovery or behavior change.
/// </summary>
internal static class DiagnosticPrimer
{
    public static async Task WaitAsync<T>(ChannelReader<T> reader, CancellationToken cancellationToken)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(15_000);
        string result;
        try
        {
            result = await reader.WaitToReadAsync(bounded.Token).ConfigureAwait(false) ? "ready" : "completed without data";
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            result = "timed out (15000ms)";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = $"producer faulted ({ex.GetType().Name})";
        }

        AsioDiagnosticLog.Line($"[DiagSourcePrime] {result} after {sw.ElapsedMilliseconds}ms");
    }
}
