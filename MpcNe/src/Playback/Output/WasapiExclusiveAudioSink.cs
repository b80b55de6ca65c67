/*
 * WASAPI exclusive mode: on each open the format negotiator (the WasapiFormatNegotiator helper) finds a format
 * and buffer length the device takes for the source, and the device is opened with exactly that.
 * When the negotiator finds none, the sink plays in shared mode instead and says so through
 * FellBackToShared.
 */
using NAudio.Wave;

namespace MpcNe.Playback.Output;

public sealed class WasapiExclusiveAudioSink : WasapiAudioSink
{
    /// <param name="deviceId">The endpoint's MMDevice id; null for the default device.</param>
    public WasapiExclusiveAudioSink(string? deviceId)
        : base(deviceId)
    {
        Task.Run(FormatNegotiator.Warm);
    }

    /// <summary>True when the last open found no exclusive format and plays in shared mode.</summary>
    public bool FellBackToShared { get; private set; }

    protected override (WaveFormat? format, int bufferMs) ChooseExclusiveFormat(AudioFormat format)
    {
        string answer = FormatNegotiator.Negotiate(format.SampleRate, format.Channels, format.BitsPerSample, DeviceId);
        AsioDiagnosticLog.Line($"[WASAPI exclusive] negotiation for {format.SampleRate}Hz/{format.BitsPerSample}bit/{format.Channels}ch: {answer}");
        if (FormatNegotiator.TryParseSuccess(answer, out var deviceFormat, out int bufferMs))
        {
            FellBackToShared = false;
            return (deviceFormat, bufferMs);
        }

        FellBackToShared = true;
        return (null, 0);
    }
}
