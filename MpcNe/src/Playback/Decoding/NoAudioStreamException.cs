/*
 * Thrown by the audio decoder when a source opens but holds no audio stream.
 */
namespace MpcNe.Playback.Decoding;

public sealed class NoAudioStreamException : Exception
{
    public NoAudioStreamException(string message) : base(message)
    {
    }
}
