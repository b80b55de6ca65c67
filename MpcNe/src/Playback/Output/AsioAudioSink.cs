/*
 * ASIO output through NAudio's AsioOut, every driver call made on the AsioDriverThread. Native mode
 * runs the driver at the source's rate; Resample mode runs it at ResampleOutputSampleRate, the
 * source going through libswresample (SwrResamplingSampleProvider). The driver is fed 32-bit float
 * samples, which AsioOut converts to the driver's own sample type. Loading the driver resets it,
 * and a DAC may need a while to lock to the new clock: the first PostResetDacMarginMs after a
 * load are played as silence. A later open at the same rate keeps the loaded driver.
 * The three statics are the user's settings (MainWindow sets them at start, SettingsWindow on OK).
 */
using MpcNe.Configuration;
using MpcNe.Playback.Decoding;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MpcNe.Playback.Output;

public sealed class AsioAudioSink : QueuedAudioSink
{
    private readonly string _driverName;
    private AsioOut? _output;
    private DriverFeed? _feed;
    private SwrResamplingSampleProvider? _resampler;
    private int _latencyFrames;
    private AsioPlaybackMode _openedMode;
    private int _openedResampleRate;
    private volatile bool _driverResetRequested;
    private bool _running;
    private (int rate, int bits, bool isFloat)? _deviceFormat;

    public AsioAudioSink(string driverName)
    {
        _driverName = driverName;
    }

    /// <summary>The rates offered for Resample mode.</summary>
    public static IReadOnlyList<int> ResampleRateOptions { get; } = [44100, 48000, 88200, 96000, 176400, 192000];

    public static AsioPlaybackMode PlaybackMode { get; set; } = AsioPlaybackMode.Native;

    /// <summary>The rate the driver runs at in Resample mode.</summary>
    public static int ResampleOutputSampleRate { get; set; } = 48000;

    /// <summary>Silence played after a driver reset while the DAC locks to the new clock.</summary>
    public static int PostResetDacMarginMs { get; set; } = 1200;

    /// <summary>True while the sink is open in Resample mode.</summary>
    public bool IsResampleActive { get; private set; }

    /// <summary>The rate the driver runs at while open, else null.</summary>
    public int? DriverOutputSampleRate { get; private set; }

    public override (int rate, int bits, bool isFloat)? DeviceFormat => _deviceFormat;

    public override int? DeviceOutputSampleRate =>
        IsResampleActive && DriverOutputSampleRate != _deviceFormat?.rate ? DriverOutputSampleRate : null;

    public override bool RequiresReinitForCurrentSettings =>
        _output is not null
        && (_driverResetRequested
            || PlaybackMode != _openedMode
            || (_openedMode == AsioPlaybackMode.Resample && ResampleOutputSampleRate != _openedResampleRate));

    protected override double DevicePendingSeconds =>
        _feed is { } feed ? Math.Min(_latencyFrames / (double)feed.WaveFormat.SampleRate, feed.SecondsAfterWarmup) : 0;

    /// <summary>The installed ASIO drivers; none where ASIO does not exist.</summary>
    public static string[] GetDriverNames()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }
        try
        {
            return AsioOut.GetDriverNames();
        }
        catch (Exception ex)
        {
            AsioDiagnosticLog.Line($"[ASIO] driver list failed: {ex.GetType().Name}: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// What the driver is fed: 32-bit float at the source rate (Native) or resampled to
    /// <paramref name="resampleRate"/> (Resample, <paramref name="resampler"/> is then the stage to dispose).
    /// </summary>
    internal static IWaveProvider BuildDriverInput(
        ISampleProvider source, AsioPlaybackMode mode, int resampleRate, out SwrResamplingSampleProvider? resampler)
    {
        resampler = null;
        if (mode == AsioPlaybackMode.Resample)
        {
            FFmpegInitializer.EnsureInitialized();
            resampler = new SwrResamplingSampleProvider(source, resampleRate);
            source = resampler;
        }
        return new SampleToWaveProvider(source);
    }

    protected override void OpenDevice(AudioFormat format, ISampleProvider source)
    {
        var mode = PlaybackMode;
        int resampleRate = ResampleOutputSampleRate;
        var input = BuildDriverInput(source, mode, resampleRate, out var resampler);
        int driverRate = input.WaveFormat.SampleRate;
        try
        {
            if (_output is { } output && _feed is { } feed && !_driverResetRequested
                && feed.WaveFormat.SampleRate == driverRate && feed.WaveFormat.Channels == input.WaveFormat.Channels)
            {
                // Same rate and channels: keep the loaded driver (no reset, no warm-up), paused until Play.
                if (_running)
                {
                    AsioDriverThread.Invoke(output.Pause);
                    _running = false;
                }
                feed.SetSource(input, warmupMs: 0);
                AsioDiagnosticLog.Line($"[ASIO] '{_driverName}' reused at {driverRate}Hz");
            }
            else
            {
                CloseDevice();
                var newFeed = new DriverFeed(input);
                newFeed.SetSource(input, PostResetDacMarginMs);
                var loaded = AsioDriverThread.Load(_driverName, newFeed);
                _latencyFrames = AsioDriverThread.Invoke(() => loaded.PlaybackLatency);
                loaded.DriverResetRequest += OnDriverResetRequest;
                loaded.PlaybackStopped += OnPlaybackStopped;
                _output = loaded;
                _feed = newFeed;
                _driverResetRequested = false;
                AsioDiagnosticLog.Line(
                    $"[ASIO] '{_driverName}' loaded at {driverRate}Hz/{input.WaveFormat.Channels}ch latency={_latencyFrames} frames " +
                    $"warm-up={PostResetDacMarginMs}ms mode={mode}");
            }
        }
        catch
        {
            resampler?.Dispose();
            throw;
        }

        _resampler?.Dispose();
        _resampler = resampler;
        _openedMode = mode;
        _openedResampleRate = resampleRate;
        IsResampleActive = mode == AsioPlaybackMode.Resample;
        DriverOutputSampleRate = driverRate;
        // The rate the source arrives at (the display shows the driver's rate beside it when resampling),
        // and the driver's own sample type, into which AsioOut converts the float samples.
        var driverFormat = _output!.OutputWaveFormat;
        _deviceFormat = (format.SampleRate, driverFormat.BitsPerSample, driverFormat.Encoding == WaveFormatEncoding.IeeeFloat);
    }

    protected override void StartDevice()
    {
        if (_output is { } output)
        {
            AsioDriverThread.Invoke(output.Play);
            _running = true;
        }
    }

    protected override void PauseDevice()
    {
        if (_output is { } output)
        {
            AsioDriverThread.Invoke(output.Pause);
            _running = false;
        }
    }

    // The driver's buffers hold only a few milliseconds: it goes on running while the queue empties.
    protected override void StopDeviceForFlush()
    {
    }

    // The resampler starts afresh, so what it converted before the flush is not played after it.
    protected override void RestartDeviceAfterFlush(bool playing)
    {
        _resampler?.Reset();
        _feed?.ResetCount();
    }

    protected override void CloseDevice()
    {
        var output = _output;
        _output = null;
        _feed = null;
        _running = false;
        IsResampleActive = false;
        DriverOutputSampleRate = null;
        _deviceFormat = null;
        if (output is not null)
        {
            output.DriverResetRequest -= OnDriverResetRequest;
            output.PlaybackStopped -= OnPlaybackStopped;
            try
            {
                AsioDriverThread.Release(output);
            }
            catch (InvalidOperationException ex)
            {
                // The driver thread has shut down at exit and released it.
                AsioDiagnosticLog.Line($"[ASIO] release skipped: {ex.Message}");
            }
        }
        _resampler?.Dispose();
        _resampler = null;
    }

    private void OnDriverResetRequest(object? sender, EventArgs e)
    {
        _driverResetRequested = true;
        AsioDiagnosticLog.Line($"[ASIO] '{_driverName}' asked for a reset");
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is { } ex)
        {
            AsioDiagnosticLog.Line($"[ASIO] '{_driverName}' stopped by error: {ex.GetType().Name}: {ex.Message}");
            ReportDeviceError(ex);
        }
    }

    // What AsioOut reads: silence for the warm-up margin, then the current input, counting the
    // bytes given after the warm-up. The input is swapped when an open keeps the driver.
    private sealed class DriverFeed : IWaveProvider
    {
        private readonly object _lock = new();
        private IWaveProvider _source;
        private long _warmupBytesLeft;
        private long _bytesAfterWarmup;

        public DriverFeed(IWaveProvider source)
        {
            _source = source;
            WaveFormat = source.WaveFormat;
        }

        public WaveFormat WaveFormat { get; }

        public double SecondsAfterWarmup
        {
            get
            {
                lock (_lock)
                {
                    return _bytesAfterWarmup / (double)WaveFormat.AverageBytesPerSecond;
                }
            }
        }

        public void SetSource(IWaveProvider source, int warmupMs)
        {
            lock (_lock)
            {
                _source = source;
                long frames = (long)WaveFormat.SampleRate * Math.Max(0, warmupMs) / 1000;
                _warmupBytesLeft = frames * WaveFormat.BlockAlign;
                _bytesAfterWarmup = 0;
            }
        }

        public void ResetCount()
        {
            lock (_lock)
            {
                _bytesAfterWarmup = 0;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                int silence = (int)Math.Min(count, _warmupBytesLeft);
                Array.Clear(buffer, offset, silence);
                _warmupBytesLeft -= silence;

                int filled = silence;
                if (filled < count)
                {
                    filled += _source.Read(buffer, offset + filled, count - filled);
                    _bytesAfterWarmup += count - silence;
                }
                if (filled < count)
                {
                    Array.Clear(buffer, offset + filled, count - filled);
                }
                return count;
            }
        }
    }
}
