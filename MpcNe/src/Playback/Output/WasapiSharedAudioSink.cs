/*
 * WASAPI shared mode: plays through the Windows mixer at its mix format, the source converted by
 * Windows on the way in.
 */
using NAudio.Wave;

namespace MpcNe.Playback.Output;

public sealed class WasapiSharedAudioSink : WasapiAudioSink
{
    /// <param name="deviceId">The endpoint's MMDevice id; null for the default device.</param>
    public WasapiSharedAudioSink(string? deviceId = null)
        : base(deviceId)
    {
    }

    protected override (WaveFormat? format, int bufferMs) ChooseExclusiveFormat(AudioFormat format) => (null, 0);
}
