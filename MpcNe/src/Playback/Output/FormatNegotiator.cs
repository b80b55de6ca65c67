/*
 * The exclusive sink's link to the WasapiFormatNegotiator helper, which finds a format
 * and buffer length the device accepts in WASAPI exclusive mode. The helper is built into the
 * FormatNegotiator/ sub-folder of the player's output (it runs on another NAudio version) and is
 * kept running in --warm mode: one request line "rate channels bits deviceId|-" in, one answer
 * line "SUCCESS <stage> <bufferMs> <base64 WAVEFORMATEX>" or "FAILED ..." out. Its stderr timing
 * lines go to the diagnostic log.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace MpcNe.Playback.Output;

internal static class FormatNegotiator
{
    internal const string FolderName = "FormatNegotiator";
    private const string AssemblyName = "WasapiFormatNegotiator";

    // The helper tries many formats and buffer lengths, each open can take a while.
    private static readonly TimeSpan s_answerTimeout = TimeSpan.FromSeconds(30);
    private static readonly object s_lock = new();
    private static Process? s_process;

    /// <summary>The helper's folder beside the player's executable.</summary>
    internal static string Folder => Path.Combine(AppContext.BaseDirectory, FolderName);

    /// <summary>Starts the helper ahead of the first request, so that request does not wait for it.</summary>
    internal static void Warm()
    {
        lock (s_lock)
        {
            try
            {
                EnsureStarted();
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[negotiator] start failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>Asks for an exclusive format for the source; the answer line, "FAILED ..." when there is none.</summary>
    internal static string Negotiate(int sampleRate, int channels, int bitsPerSample, string? deviceId) =>
        Ask($"{sampleRate} {channels} {bitsPerSample} {(string.IsNullOrEmpty(deviceId) ? "-" : deviceId)}");

    /// <summary>Sends one request line to the helper and returns its answer line.</summary>
    internal static string Ask(string request)
    {
        lock (s_lock)
        {
            Process process;
            try
            {
                process = EnsureStarted();
                process.StandardInput.WriteLine(request);
            }
            catch (Exception ex)
            {
                Stop();
                return $"FAILED START {ex.GetType().Name}: {ex.Message}";
            }

            // An exception message in a FAILED answer can run over several lines: the lines after
            // it are not answers, and are skipped here (or before the next request's answer).
            var deadline = DateTime.UtcNow + s_answerTimeout;
            while (true)
            {
                var line = process.StandardOutput.ReadLineAsync();
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !line.Wait(left) || line.Result is null)
                {
                    Stop();
                    return line.IsCompleted ? "FAILED EXITED" : "FAILED TIMEOUT";
                }
                if (line.Result.StartsWith("SUCCESS ", StringComparison.Ordinal)
                    || line.Result.StartsWith("FAILED", StringComparison.Ordinal))
                {
                    return line.Result;
                }
                AsioDiagnosticLog.Line("[negotiator] " + line.Result);
            }
        }
    }

    /// <summary>
    /// Reads a SUCCESS answer: the wave format to open the device with and its buffer length.
    /// False for a FAILED answer or one that cannot be read.
    /// </summary>
    internal static bool TryParseSuccess(string answer, out WaveFormat format, out int bufferMs)
    {
        format = null!;
        bufferMs = 0;
        var parts = answer.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4 || parts[0] != "SUCCESS" || !int.TryParse(parts[2], out bufferMs) || bufferMs <= 0)
        {
            return false;
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }

        // WAVEFORMATEX is 18 bytes; the extensible form 40. Copy into a block of at least that size
        // so a short answer cannot make the marshaller read past it.
        if (bytes.Length < 18)
        {
            return false;
        }
        var block = new byte[Math.Max(bytes.Length, 40)];
        bytes.CopyTo(block, 0);
        var handle = GCHandle.Alloc(block, GCHandleType.Pinned);
        try
        {
            format = WaveFormat.MarshalFromPtr(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
        return format.SampleRate > 0 && format.Channels > 0 && format.BitsPerSample > 0;
    }

    private static Process EnsureStarted()
    {
        if (s_process is { HasExited: false } running)
        {
            return running;
        }
        Stop();

        var startInfo = CreateStartInfo();
        startInfo.ArgumentList.Add("--warm");
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The format negotiator did not start.");
        process.StandardInput.AutoFlush = true;
        process.ErrorDataReceived += (_, e) =>
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                AsioDiagnosticLog.Line("[negotiator] " + e.Data);
            }
        };
        process.BeginErrorReadLine();
        AsioDiagnosticLog.Line($"[negotiator] started pid={process.Id} {startInfo.FileName}");
        s_process = process;
        return process;
    }

    // The apphost where there is one (WasapiFormatNegotiator.exe on Windows), else the dll through dotnet.
    private static ProcessStartInfo CreateStartInfo()
    {
        string host = Path.Combine(Folder, OperatingSystem.IsWindows() ? AssemblyName + ".exe" : AssemblyName);
        if (File.Exists(host))
        {
            return new ProcessStartInfo(host);
        }

        string dll = Path.Combine(Folder, AssemblyName + ".dll");
        if (!File.Exists(dll))
        {
            throw new FileNotFoundException("The format negotiator is not beside the player.", dll);
        }
        var startInfo = new ProcessStartInfo("dotnet");
        startInfo.ArgumentList.Add(dll);
        return startInfo;
    }

    private static void Stop()
    {
        var process = s_process;
        s_process = null;
        if (process is null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
        catch (InvalidOperationException)
        {
            // It exited meanwhile.
        }
        process.Dispose();
    }
}
