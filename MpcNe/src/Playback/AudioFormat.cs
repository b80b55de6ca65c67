/*
 * Defines an immutable value for the layout of the samples the mixer receives. The byte sizes are
 * computed on each read from SampleType, Channels and SampleRate. The Source fields only carry
 * descriptive metadata and feed none of these sizes.
 */
namespace MpcNe.Playback;

/// <summary>
/// Wire format of the decoded audio samples delivered to the mixer.
/// Output samples are always interleaved, little-endian PCM.
/// </summary>
/// <param name="Source*">
/// Provenance of the audio as encoded in the source file — what a media-info
/// displayer reports. They describe the stream and may exceed <see cref="SampleType"/>'s
/// precision: 24-bit FLAC / ALAC / Monkey's Audio, 24/32-bit float sources, lossy codecs,
/// and DSD streams (1-bit samples, so <see cref="SourceBitsPerSample"/> stays 0 — use
/// <see cref="DsdMultiplier"/>). The remaining fields describe that codec and container.
/// </param>
public readonly record struct AudioFormat(
    int SampleRate,
    int Channels,
    SampleType SampleType,
    int SourceBitsPerSample = 0,
    bool SourceIsFloat = false,
    int SourceSampleRate = 0,
    string? SourceCodecName = null,
    int DsdMultiplier = 0,
    string? SourceContainerName = null,
    bool IsLossy = false)
{
    /// <summary>
    /// Any SampleType outside the four listed cases gives 0 here and in BytesPerSample, which makes
    /// BlockAlign and BytesPerSecond 0 as well.
    /// </summary>
    public int BitsPerSample => SampleType switch
    {
        SampleType.Int16 => 16,
        SampleType.Int24 => 24,
        SampleType.Int32 => 32,
        SampleType.Float32 => 32,
        _ => 0
    };

    /// <summary>
    /// Int24 is packed into 3 bytes rather than padded to 4, while Int32 and Float32 both take 4.
    /// </summary>
    public int BytesPerSample => SampleType switch
    {
        SampleType.Int16 => 2,
        SampleType.Int24 => 3,
        SampleType.Int32 => 4,
        SampleType.Float32 => 4,
        _ => 0
    };

    /// <summary>
    /// Bytes for one frame across all channels, for example stereo Int24 is 3 * 2 = 6.
    /// </summary>
    public int BlockAlign => BytesPerSample * Channels;

    /// <summary>
    /// For example, 48000 Hz stereo Int16 gives 4 * 48000 = 192000 bytes per second.
    /// </summary>
    public int BytesPerSecond => BlockAlign * SampleRate;
}
