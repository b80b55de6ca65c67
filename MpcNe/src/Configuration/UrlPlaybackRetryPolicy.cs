/*
 * Holds the limits and two classification checks used when a URL stream fails. IsHttp403
 * classifies a failure by searching exception messages for a fixed marker.
 * IsWithinAvailabilityWait reports whether a track's availability time plus a 2-second grace is
 * still in the future, so a track available at time T returns true until T + 2 s, and null always
 * returns false. Every member is static and keeps no state; the only outside input is the current
 * UTC clock.
 */
namespace MpcNe.Configuration;

/// <summary>
/// Shared policy constants + classification predicates for the
/// playlist driver's HTTP 403 / unavailable-track handling.
/// Extracted so pure logic (no cache parsing, no subprocess invocation)
/// can be tested without instantiating the full driver.
/// </summary>
public static class UrlPlaybackRetryPolicy
{
    /// <summary>Poll interval for availability waits.</summary>
    public static readonly TimeSpan AvailabilityPollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Grace period added to a track's availability time before the wait is considered expired.
    /// </summary>
    public static readonly TimeSpan AvailabilityGrace = TimeSpan.FromSeconds(2);

    /// <summary>Pause before resolving the URL again after a 403.</summary>
    public static readonly TimeSpan RetryWaitTime = TimeSpan.FromSeconds(1);

    /// <summary>Cap on same-URL retries after a 403.</summary>
    public const int MaxRetryCount = 2;

    /// <summary>
    /// Guards against loops where every skip just hits the next unreachable URL and skipping
    /// strands the user on a "Playing" title with nothing actually playing.
    /// </summary>
    public const int MaxConsecutiveResolveFailureSkips = 10;

    /// <summary>
    /// Text that marks an HTTP 403 failure in an exception message.
    /// </summary>
    public const string Http403Marker = "403 Forbidden";

    /// <summary>
    /// Walks the exception chain and returns true when any message contains
    /// <see cref="Http403Marker"/>.
    /// </summary>
    public static bool IsHttp403(Exception ex)
    {
        // The loop follows InnerException down to the end of the chain, so a 403 marker in a
        // wrapped inner exception still counts. The search is ordinal and case-sensitive, so "403
        // forbidden" in lowercase does not match.
        for (var cur = ex; cur != null; cur = cur.InnerException)
            if (cur.Message.Contains(Http403Marker, StringComparison.Ordinal))
                return true;
        // This is reached when no message in the chain contains the marker, which includes a
        // single exception with no inner exception.
        return false;
    }

    /// <summary>
    /// True iff the wait for <paramref name="availableAt"/> has not yet expired
    /// (<c>deadline = availableAt + <see cref="AvailabilityGrace"/></c>, compared against
    /// <see cref="DateTimeOffset.UtcNow"/>).
    /// </summary>
    public static bool IsWithinAvailabilityWait(DateTimeOffset? availableAt) =>
        availableAt is { } until && DateTimeOffset.UtcNow < until + AvailabilityGrace;
}
