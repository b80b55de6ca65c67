/*
 * Starts the player: it hooks exception logging, parses the command line, runs a one-off video
 * probe and exits when asked, and otherwise takes a session-wide mutex so that only one instance
 * plays. A later launch fails to take the mutex, sends its first argument over SingleInstancePipe
 * and quits. The first instance runs the pipe server and opens each forwarded path in its
 * MainWindow on the UI thread. Before showing the window it applies the saved theme, checks for
 * the bundled FFmpeg libraries and starts a timer that logs stalls of the UI thread. OnExit undoes
 * all of this and tolerates parts that never started.
 */
using System.Windows;
using System.Windows.Threading;
using MpcNe.Configuration;
using MpcNe.Localization;
using MpcNe.Playback;
using MpcNe.Playback.Decoding;
using MpcNe.Playback.Output;
using MpcNe.Theming;
using Microsoft.Win32;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace MpcNe;

public partial class App : Application
{
    // Monotonic stopwatch started as early as possible in the process so
    // diagnostic log timestamps are offset from process entry.
    internal static readonly System.Diagnostics.Stopwatch StartupStopwatch =
        System.Diagnostics.Stopwatch.StartNew();

    // Fixed identifier that ties together the “first instance is running”
    // state between processes. The Local\ namespace restricts the mutex to the same session.
    // The GUID is hard-coded rather than derived from path/hash so it stays stable across
    // moving into a different installation.
    private const string SingleInstanceMutexName =
        @"Local\MpcNe.SingleInstance.B7A4F2E8-9C3D-4E6F-A5B1-8D2E7F1A9C30";

    /// <summary>
    /// Held from TryAcquireSingleInstance until OnExit; owning it is the signal later launches test
    /// for. It stays null in a process that did not acquire it.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Created only after the FFmpeg check passes, so it is still null if startup exits early,
    /// which is why OnExit checks it before cancelling.
    /// </summary>
    private CancellationTokenSource? _pipeServerCts;

    protected override void OnStartup(StartupEventArgs e)
    {
        // The handlers are hooked first so that failures during argument parsing, probing or
        // window construction still reach the diagnostic log.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        MpcNe.Configuration.CliOptions.Parse(e.Args);

        // A probe run exits before the single-instance check, so it works even while a player
        // window is open, and it never takes the mutex or creates a window.
        var probePath = MpcNe.Configuration.CliOptions.ProbeVideoPath;
        if (probePath is not null)
        {
            AsioDiagnosticLog.ContinueSession();
            VideoProbe.Run(probePath);
            Shutdown(0);
            return;
        }

        // WaitOne with a zero timeout never blocks: if another live instance owns the mutex, this
        // returns false at once.
        if (!TryAcquireSingleInstance())
        {
            AsioDiagnosticLog.ContinueSession();
            // Only the first argument is forwarded, and null is passed when the launch had no
            // arguments.
            var forwardPath = e.Args.Length > 0 ? e.Args[0] : null;
            var sent = SingleInstancePipe.TrySendPath(forwardPath);
            AsioDiagnosticLog.Line($"[DiagBoot] Second instance: forwarded={(sent ? "yes" : "no")} elapsedMs={StartupStopwatch.ElapsedMilliseconds} path={forwardPath ?? "<none>"}");
            Shutdown(0);
            return;
        }

        // Only the first instance calls StartSession; second instances and probe runs log through
        // ContinueSession instead.
        AsioDiagnosticLog.StartSession();

        // Apply the user's theme choice before any window is created so the
        // initial palette is correct from the first paint.
        var initialSettings = AppSettings.Load();
        ThemeMode = ThemeMapper.ToThemeMode(initialSettings.Theme);

        // Register title bar coloring for all windows.
        TitleBarTextColor.RegisterForAllWindows();

        // Listen for system preference changes so the title bars follow theme changes.
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

        // This check runs after the mutex is taken. Shutdown still raises OnExit, which releases
        // the mutex, and the pipe and heartbeat fields are still null at that point.
        if (!FFmpegInitializer.HasBundledLibraries())
        {
            AsioDiagnosticLog.Line("[DiagBoot] FFmpeg DLLs missing from EXE folder — showing error and exiting");
            MessageBox.Show(LocalizationService.L("Error_FFmpegMissing"), LocalizationService.L("Error_OpenFileTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(exitCode: 1);
            return;
        }

        // First instance owns both the mutex AND the pipe server. The pipe is the transport
        // for “another launch happened, forward its argv path” messages. The cancellation
        // token is tied to App lifetime.
        _pipeServerCts = new CancellationTokenSource();
        // The callback runs on a pipe worker thread, so OnPathFromSecondInstance has to marshal to
        // the dispatcher.
        SingleInstancePipe.StartServer(OnPathFromSecondInstance, _pipeServerCts.Token);

        AsioDiagnosticLog.Line($"[DiagBoot] First instance: starting elapsedMs={StartupStopwatch.ElapsedMilliseconds} args={e.Args.Length}");

        // Start UI heartbeat after session is active.
        // Records only when measured gap exceeds threshold; cheap on the happy path.
        StartUiHeartbeat();

        // base.OnStartup raises the Startup event before the window is built and assigned to
        // MainWindow, the property OnPathFromSecondInstance looks up later.
        base.OnStartup(e);
        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    private const int UiHeartbeatIntervalMs = 50;
    private const int UiHeartbeatGapThresholdMs = 200;
    private DispatcherTimer? _uiHeartbeatTimer;
    /// <summary>
    /// Stopwatch timestamp of the previous tick, replaced on every tick so that each gap is
    /// measured from the last tick rather than from startup.
    /// </summary>
    private long _lastUiHeartbeatTimestamp;
    // Single timer heartbeat to detect sustained UI thread blockage. Only records when
    // measured gap exceeds threshold; no log flooding on happy path.

    private void StartUiHeartbeat()
    {
        _lastUiHeartbeatTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        _uiHeartbeatTimer = new DispatcherTimer(DispatcherPriority.Normal)
        {
            Interval = TimeSpan.FromMilliseconds(UiHeartbeatIntervalMs)
        };
        _uiHeartbeatTimer.Tick += OnUiHeartbeatTick;
        _uiHeartbeatTimer.Start();
    }

    private void OnUiHeartbeatTick(object? sender, EventArgs e)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // With a 50 ms interval, an idle UI thread measures about 50. If a handler blocks the
        // thread for 300 ms, the next tick measures about 300, which exceeds 200 and is logged; a
        // 180 ms hitch is not. The cast truncates the fractional milliseconds.
        var elapsedMs = (long)System.Diagnostics.Stopwatch.GetElapsedTime(_lastUiHeartbeatTimestamp, now).TotalMilliseconds;
        _lastUiHeartbeatTimestamp = now;

        if (elapsedMs > UiHeartbeatGapThresholdMs)
        {
            AsioDiagnosticLog.Line($"[DiagUiTick] gap={elapsedMs}ms (expected={UiHeartbeatIntervalMs}ms threshold={UiHeartbeatGapThresholdMs}ms)");
        }
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only General-category preference changes refresh the title bars; all other categories
        // are ignored.
        if (e.Category != UserPreferenceCategory.General)
        {
            return;
        }

        TitleBarTextColor.RefreshAll();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Let the driver thread drain the buffered samples, then stop it.
        AsioDriverThread.ShutdownAfterDrain();

        // SystemEvents is static and keeps a reference to this handler, so the handler is removed
        // explicitly.
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

        var timer = _uiHeartbeatTimer;
        if (timer is not null)
        {
            timer.Stop();
            timer.Tick -= OnUiHeartbeatTick;
            _uiHeartbeatTimer = null;
        }

        var pipeCts = _pipeServerCts;
        if (pipeCts is not null)
        {
            // Cancel tells the pipe server to stop; the source is then disposed and the field
            // cleared, so a second pass through OnExit does nothing here.
            pipeCts.Cancel();
            pipeCts.Dispose();
            _pipeServerCts = null;
        }

        var mutex = _singleInstanceMutex;
        if (mutex is not null)
        {
            try { mutex.ReleaseMutex(); }
            catch (ApplicationException)
            {
                // The mutex was already released or not owned by this thread. Safe to ignore;
                // the dispose below runs unconditionally.
            }

            mutex.Dispose();
            _singleInstanceMutex = null;
        }

        base.OnExit(e);
    }

    private void OnPathFromSecondInstance(string path)
    {
        // The pipe worker thread cannot touch the UI directly; it has to dispatch to the
        // UI thread, and even then the MainWindow may be absent
        Dispatcher.BeginInvoke((Action)(async () =>
        {
            // MainWindow is checked when the dispatched work runs, not when the message arrived,
            // so a path that comes in after the window is gone is dropped.
            if (Current.MainWindow is MainWindow mw)
            {
                await mw.OpenFromExternalAsync(path);
            }
        }));
    }

    private bool TryAcquireSingleInstance()
    {
        // AbandonedMutexException is safe to treat as “acquired” because we only use
        // mutex for the “another instance alive” signal and release it on OnExit.
        bool createdNew;
        // initiallyOwned is false, so ownership comes only from WaitOne; the fixed name makes
        // every process open the same kernel object.
        var mutex = new Mutex(initiallyOwned: false, SingleInstanceMutexName, out createdNew);
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(TimeSpan.Zero, exitContext: false);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner died without releasing (crash, kill). The mutex is now
            // ours — treat as acquired.
            acquired = true;
        }

        if (!acquired)
        {
            // A process that did not acquire the mutex disposes its handle and leaves
            // _singleInstanceMutex null.
            mutex.Dispose();
            return false;
        }

        _singleInstanceMutex = mutex;
        return true;
    }

    private static void OnDispatcherUnhandledException(
        object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AsioDiagnosticLog.Line($"[DiagAbout-EX] DispatcherUnhandledException: {DescribeException(e.Exception)}");
        // Handled stays false, so the dispatcher still surfaces the exception.
    }

    private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception; in that case the as-cast yields null and the
        // log shows <null>.
        AsioDiagnosticLog.Line($"[DiagAbout-EX] AppDomain.UnhandledException terminating={e.IsTerminating}: {DescribeException(e.ExceptionObject as Exception)}");
    }

    private static void OnUnobservedTaskException(
        object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        AsioDiagnosticLog.Line($"[DiagAbout-EX] UnobservedTaskException: {DescribeException(e.Exception)}");
    }

    private static string DescribeException(Exception? ex)
    {
        if (ex is null) return "<null>";
        // Each level logs type, message and stack trace, and the inner exception is appended
        // recursively. For example, a TargetInvocationException wrapping an IOException yields two
        // blocks, the second prefixed with -- InnerException.
        var text = $"{ex.GetType().FullName}: {ex.Message}\r\n{ex.StackTrace}";
        if (ex.InnerException is not null)
        {
            text += "\r\n-- InnerException: " + DescribeException(ex.InnerException);
        }
        return text;
    }
}
