/*
 * The WASAPI part of the shared and exclusive sinks: opens the render endpoint (the given device
 * id, or the default console device) through NAudio's WasapiOut, in shared mode on float samples
 * that Windows converts to its mix format, or in exclusive mode in one exact format. The position
 * comes from the device clock: what the sink handed WasapiOut less what the device has played.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace MpcNe.Playback.Output;

public abstract class WasapiAudioSink : QueuedAudioSink
{
    private const int SharedLatencyMs = 100;
    private MMDevice? _device;
    private WasapiOut? _output;
    private CountingWaveProvider? _tap;
    private DeviceFormatWaveProvider? _converter;
    private (int rate, int bits, bool isFloat)? _deviceFormat;

    protected WasapiAudioSink(string? deviceId)
    {
        DeviceId = deviceId;
    }

    /// <summary>The endpoint's MMDevice id; null for the default device.</summary>
    protected string? DeviceId { get; }

    public override (int rate, int bits, bool isFloat)? DeviceFormat => _deviceFormat;

    protected override double DevicePendingSeconds
    {
        get
        {
            if (_output is not { } output || _tap is not { } tap)
            {
                return 0;
            }
            try
            {
                double played = output.GetPosition() / (double)output.OutputWaveFormat.AverageBytesPerSecond;
                return Math.Max(0, tap.SecondsRead - played);
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or ObjectDisposedException)
            {
                // Stopped or closing meanwhile.
                return 0;
            }
        }
    }

    protected sealed override void OpenDevice(AudioFormat format, ISampleProvider source)
    {
        // An exclusive stream still open on the device would make the negotiation fail.
        CloseDevice();
        var (exclusiveFormat, bufferMs) = ChooseExclusiveFormat(format);

        var device = AcquireDevice(DeviceId);
        WasapiOut? output = null;
        DeviceFormatWaveProvider? converter = null;
        try
        {
            IWaveProvider samples;
            (int rate, int bits, bool isFloat) deviceFormat;
            if (exclusiveFormat is null)
            {
                samples = new SampleToWaveProvider(source);
                var mix = device.AudioClient.MixFormat;
                deviceFormat = (mix.SampleRate, mix.BitsPerSample, DeviceFormatWaveProvider.IsFloat(mix));
            }
            else
            {
                samples = converter = new DeviceFormatWaveProvider(source, exclusiveFormat);
                deviceFormat = (exclusiveFormat.SampleRate, exclusiveFormat.BitsPerSample, DeviceFormatWaveProvider.IsFloat(exclusiveFormat));
            }

            var tap = new CountingWaveProvider(samples);
            output = exclusiveFormat is null
                ? new WasapiOut(device, AudioClientShareMode.Shared, true, SharedLatencyMs)
                // The exclusive buffer length and timer-driven mode are those the negotiation opened.
                : new WasapiOut(device, AudioClientShareMode.Exclusive, false, bufferMs);
            output.PlaybackStopped += OnPlaybackStopped;
            output.Init(tap);

            _device = device;
            _output = output;
            _tap = tap;
            _converter = converter;
            _deviceFormat = deviceFormat;
            AsioDiagnosticLog.Line(
                $"[WASAPI] opened {(exclusiveFormat is null ? "shared" : "exclusive")} '{device.FriendlyName}' " +
                $"source={format.SampleRate}Hz/{format.BitsPerSample}bit/{format.Channels}ch device={deviceFormat}");
        }
        catch
        {
            output?.Dispose();
            converter?.Dispose();
            device.Dispose();
            throw;
        }
    }

    /// <summary>The exclusive format and buffer length to open with, or (null, 0) for shared mode.</summary>
    protected abstract (WaveFormat? format, int bufferMs) ChooseExclusiveFormat(AudioFormat format);

    protected override void StartDevice() => _output?.Play();

    protected override void PauseDevice() => _output?.Pause();

    protected override void StopDeviceForFlush()
    {
        if (_output is not { } output)
        {
            return;
        }
        // Stop waits for WasapiOut's thread to end, empties the device's buffer and starts its
        // clock again at zero.
        output.Stop();
        _tap?.Reset();
    }

    protected override void RestartDeviceAfterFlush(bool playing)
    {
        _converter?.Reset();
        if (playing)
        {
            StartDevice();
        }
    }

    protected override void CloseDevice()
    {
        var output = _output;
        var device = _device;
        var converter = _converter;
        _output = null;
        _device = null;
        _tap = null;
        _converter = null;
        _deviceFormat = null;
        if (output is not null)
        {
            output.Stop();
            output.PlaybackStopped -= OnPlaybackStopped;
            output.Dispose();
        }
        converter?.Dispose();
        device?.Dispose();
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is { } ex)
        {
            AsioDiagnosticLog.Line($"[WASAPI] playback stopped by error: {ex.GetType().Name}: {ex.Message}");
            ReportDeviceError(ex);
        }
    }

    private static MMDevice AcquireDevice(string? deviceId)
    {
        using var enumerator = new MMDeviceEnumerator();
        return string.IsNullOrEmpty(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
            : enumerator.GetDevice(deviceId);
    }
}
