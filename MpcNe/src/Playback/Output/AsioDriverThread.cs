/*
 * The one thread that talks to ASIO drivers. A driver is a COM object that expects every call
 * (load, init, start, stop, release) from the thread that loaded it, so the ASIO sink runs those
 * calls here. At exit ShutdownAfterDrain lets the calls already queued (releasing drivers) finish,
 * releases any driver still loaded, and ends the thread.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using NAudio.Wave;

namespace MpcNe.Playback.Output;

public static class AsioDriverThread
{
    private static readonly TimeSpan s_shutdownTimeout = TimeSpan.FromSeconds(5);
    private static readonly BlockingCollection<Action> s_work = new();
    private static readonly HashSet<AsioOut> s_loaded = new();
    private static readonly object s_lock = new();
    private static Thread? s_thread;

    /// <summary>Runs <paramref name="call"/> on the driver thread and returns its result (or throws its exception).</summary>
    internal static T Invoke<T>(Func<T> call)
    {
        if (Thread.CurrentThread == s_thread)
        {
            return call();
        }

        T result = default!;
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        Post(() =>
        {
            try
            {
                result = call();
            }
            catch (Exception ex)
            {
                failure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        failure?.Throw();
        return result;
    }

    internal static void Invoke(Action call) => Invoke(() =>
    {
        call();
        return true;
    });

    /// <summary>Loads a driver and initialises it for <paramref name="source"/> (on the driver thread).</summary>
    internal static AsioOut Load(string driverName, IWaveProvider source) => Invoke(() =>
    {
        var output = new AsioOut(driverName) { AutoStop = false };
        try
        {
            output.Init(source);
        }
        catch
        {
            output.Dispose();
            throw;
        }
        lock (s_lock)
        {
            s_loaded.Add(output);
        }
        return output;
    });

    /// <summary>Stops and releases a driver loaded by <see cref="Load"/>.</summary>
    internal static void Release(AsioOut output) => Invoke(() =>
    {
        lock (s_lock)
        {
            s_loaded.Remove(output);
        }
        output.Dispose();
    });

    /// <summary>Finishes the queued driver calls, releases the drivers still loaded and ends the thread.</summary>
    public static void ShutdownAfterDrain()
    {
        Thread? thread;
        lock (s_lock)
        {
            thread = s_thread;
            if (thread is null || s_work.IsAddingCompleted)
            {
                return;
            }
            s_work.Add(ReleaseAll);
            s_work.CompleteAdding();
        }

        if (!thread.Join(s_shutdownTimeout))
        {
            AsioDiagnosticLog.Line("[ASIO] driver thread did not finish its work before exit");
        }
    }

    private static void ReleaseAll()
    {
        AsioOut[] loaded;
        lock (s_lock)
        {
            loaded = [.. s_loaded];
            s_loaded.Clear();
        }
        foreach (var output in loaded)
        {
            try
            {
                output.Dispose();
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[ASIO] release at exit failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private static void Post(Action call)
    {
        lock (s_lock)
        {
            if (s_work.IsAddingCompleted)
            {
                throw new InvalidOperationException("The ASIO driver thread has shut down.");
            }
            if (s_thread is null)
            {
                s_thread = new Thread(Run) { IsBackground = true, Name = "ASIO driver" };
                if (OperatingSystem.IsWindows())
                {
                    s_thread.SetApartmentState(ApartmentState.STA);
                }
                s_thread.Start();
            }
            s_work.Add(call);
        }
    }

    private static void Run()
    {
        foreach (var call in s_work.GetConsumingEnumerable())
        {
            try
            {
                call();
            }
            catch (Exception ex)
            {
                AsioDiagnosticLog.Line($"[ASIO] driver thread call failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
