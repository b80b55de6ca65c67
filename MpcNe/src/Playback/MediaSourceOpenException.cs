/*
 * Declares the two failures an open request can end in. One wraps an FFmpeg error and names the
 * failing path, and the other marks a request that a newer one replaced.
 */
using System;

namespace MpcNe.Playback;

/// <summary>
/// Thrown by <see cref="MediaPlayer.OpenAsync(string)"/> when FFmpeg can't demux or
/// decode a selected source.
/// </summary>
public sealed class MediaSourceOpenException : Exception
{
    /// <summary>
    /// The path goes only into the message text, and the underlying error stays available as
    /// InnerException.
    /// </summary>
    public MediaSourceOpenException(string path, Exception inner)
        : base($"Failed to open media source: {path}", inner)
    {
    }
}

/// <summary>
/// Thrown when a path-based <c>OpenAsync</c> call is superseded by a
/// newer open request while the decode is still in flight on its worker
/// thread. Not terminal for the caller's UI state — the newer open owns
/// the player now.
/// </summary>
public sealed class MediaOpenSupersededException : Exception
{
    /// <summary>
    /// Takes no arguments, so it always carries the same fixed message and no InnerException.
    /// </summary>
    public MediaOpenSupersededException()
        : base("This OpenAsync call was superseded by a newer open request.")
    {
    }
}
