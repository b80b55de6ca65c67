/*
 * Declares an exception type whose only state is the message handed to the base Exception.
 */
namespace MpcNe.Playback.Decoding;

internal sealed class NoVideoStreamException : Exception
{
    public NoVideoStreamException(string message) : base(message)
    {
    }
}
