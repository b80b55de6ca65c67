using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using MpcNe.Playback.Output;

namespace MpcNe;

internal static class SingleInstancePipe
{
    internal const string InstanceGuidToken = "B7A4F2E8-9C3D-4E6F-A5B1-8D2E7F1A9C30";

    private const int ConnectTimeoutMs = 500;
    private const int ReadTimeoutMs = 2000;
    private const int MaxPathChars = 32767;     // NTFS MAX_PATH (UTF-16)
    private const int ReadBufferChars = 1024;
    private const int ServerErrorRetryDelayMs = 1000;

    private static readonly string PipeName = BuildPipeName();
    private static readonly string TooLongReason = $"line longer than {MaxPathChars} chars";

    private static string BuildPipeName()
    {
        using Process process = Process.GetCurrentProcess();
        return $"MpcNe.SingleInstance.{InstanceGuidToken}.Session{process.SessionId}";
    }

    public static bool TrySendPath(string path)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(ConnectTimeoutMs);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(path ?? string.Empty);
            return true;
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[DiagSingleInstance] TrySendPath failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    public static void StartServer(Action<string> onPathReceived, CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);

                    await server.WaitForConnectionAsync(cancellationToken);

                    (bool ok, string? path) = await ReadPathAsync(server, cancellationToken);
                    if (ok)
                    {
                        onPathReceived(path!);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    AsioDiagnosticLog.Line($"[DiagSingleInstance] Server loop error: {ex.GetType().Name}: {ex.Message}");
                    try
                    {
                        await Task.Delay(ServerErrorRetryDelayMs, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }
        }, cancellationToken);
    }

    private static async Task<(bool Ok, string? Path)> ReadPathAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        readTimeout.CancelAfter(ReadTimeoutMs);

        using var reader = new StreamReader(server);

        // Bounded ReadAsync into a fixed buffer: a hostile or stuck client must not be able to make
        // the server allocate unboundedly. ~32K chars covers the NTFS MAX_PATH (UTF-16) ceiling.
        var buffer = new char[ReadBufferChars];
        var line = new StringBuilder();
        try
        {
            while (true)
            {
                int charsRead = await reader.ReadAsync(buffer.AsMemory(), readTimeout.Token);
                if (charsRead == 0)
                {
                    break;
                }

                int newlineIdx = Array.IndexOf(buffer, '\n', 0, charsRead);
                int tokenLen = newlineIdx >= 0 ? newlineIdx : charsRead;
                if (line.Length + tokenLen > MaxPathChars + Environment.NewLine.Length)
                {
                    return Reject(TooLongReason);
                }
                line.Append(buffer, 0, tokenLen);
                if (newlineIdx >= 0)
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Reject($"no complete line within {ReadTimeoutMs} ms");
        }

        // Strip the carriage return of a CRLF line ending.
        if (line.Length > 0 && line[line.Length - 1] == '\r')
        {
            line.Length--;
        }
        if (line.Length > MaxPathChars)
        {
            return Reject(TooLongReason);
        }

        return (true, line.Length == 0 ? null : line.ToString());
    }

    internal static (bool Ok, string? Path) Reject(string reason)
    {
        AsioDiagnosticLog.Line($"[DiagSingleInstance] Rejected client: {reason}");
        return (false, null);
    }
}
