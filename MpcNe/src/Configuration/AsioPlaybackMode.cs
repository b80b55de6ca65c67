/*
 * Two ASIO playback choices, native or resampled, with Native as the zero default.
 */
namespace MpcNe.Configuration;

public enum AsioPlaybackMode
{
    Native,
    Resample,
}
