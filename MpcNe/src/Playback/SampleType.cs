/*
 * The sample encodings the mixer receives, all little-endian and interleaved (see AudioFormat).
 */
namespace MpcNe.Playback;

public enum SampleType
{
    Int16,
    Int24,
    Int32,
    Float32,
}
