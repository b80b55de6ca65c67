/*
 * Pins the URL rules of SupportedUrlHosts and UrlPlaybackRetryPolicy through edge cases: host
 * matching that ignores case but rejects lookalike hosts and relative URLs, which URLs count as
 * playlist-only or need a login, and when a failure counts as an HTTP 403 or still falls inside
 * the availability wait.
 */
using MpcNe.Configuration;

namespace MpcNe.Tests;

public class UrlRulesTests
{
    [Fact]
    public void OnlyListedHostsAreSupported()
    {
        Assert.True(SupportedUrlHosts.IsSupported("https://www.youtube.com/watch?v=abc"));
        // Host comparison ignores case, but the host must be a listed name rather than merely
        // contain one or end with one.
        Assert.True(SupportedUrlHosts.IsSupported("https://YOUTU.BE/abc"));
        Assert.False(SupportedUrlHosts.IsSupported("https://notyoutube.com/watch?v=abc"));
        Assert.False(SupportedUrlHosts.IsSupported("https://youtube.evil.example/watch?v=abc"));
        Assert.False(SupportedUrlHosts.IsSupported("/watch?v=abc"));
    }

    [Fact]
    public void PlaylistOnlyAndLoginRequiredRules()
    {
        // Path and query key match regardless of case, but a watch URL carrying a list stays a
        // single video, the key must be exactly list, and an empty first list value fails even
        // when a second one follows.
        Assert.True(SupportedUrlHosts.IsPlaylistOnlyUrl("https://www.youtube.com/Playlist?LIST=PLabc"));
        Assert.False(SupportedUrlHosts.IsPlaylistOnlyUrl("https://www.youtube.com/watch?v=x&list=PLabc"));
        Assert.False(SupportedUrlHosts.IsPlaylistOnlyUrl("https://www.youtube.com/playlist?alist=PLabc"));
        Assert.False(SupportedUrlHosts.IsPlaylistOnlyUrl("https://www.youtube.com/playlist?list=&list=PLabc"));
        // Music browse ids count when they start with VL followed by more characters, or with
        // MPREb_; the VL prefix is case-sensitive.
        Assert.True(SupportedUrlHosts.IsPlaylistOnlyUrl("https://music.youtube.com/browse/VLPLabc"));
        Assert.True(SupportedUrlHosts.IsPlaylistOnlyUrl("https://music.youtube.com/browse/MPREb_abc"));
        Assert.False(SupportedUrlHosts.IsPlaylistOnlyUrl("https://music.youtube.com/browse/VL"));
        Assert.False(SupportedUrlHosts.IsPlaylistOnlyUrl("https://music.youtube.com/browse/vlPLabc"));

        // WL and ids starting with RDMM need a login; the id check is case-sensitive and applies
        // only to playlist pages.
        Assert.True(SupportedUrlHosts.IsLoginRequiredPlaylistUrl("https://www.youtube.com/playlist?list=WL"));
        Assert.True(SupportedUrlHosts.IsLoginRequiredPlaylistUrl("https://www.youtube.com/playlist?list=RDMMabc"));
        Assert.False(SupportedUrlHosts.IsLoginRequiredPlaylistUrl("https://www.youtube.com/playlist?list=wl"));
        Assert.False(SupportedUrlHosts.IsLoginRequiredPlaylistUrl("https://www.youtube.com/watch?v=x&list=WL"));
    }

    [Fact]
    public void RetryPolicyFindsA403AnywhereInTheChainAndWaitsOutTheGrace()
    {
        // The 403 is found in the inner exception, so the whole InnerException chain is searched,
        // not just the outer message.
        Assert.True(UrlPlaybackRetryPolicy.IsHttp403(
            new InvalidOperationException("outer", new IOException("HTTP error 403 Forbidden"))));
        // The lowercase message does not match, so the 403 text is compared case-sensitively.
        Assert.False(UrlPlaybackRetryPolicy.IsHttp403(new IOException("http error 403 forbidden")));

        // A missing availability time is never within the wait; one second past it still is and
        // three seconds past it is not, so the grace ends somewhere between the two.
        Assert.False(UrlPlaybackRetryPolicy.IsWithinAvailabilityWait(null));
        Assert.True(UrlPlaybackRetryPolicy.IsWithinAvailabilityWait(DateTimeOffset.UtcNow.AddSeconds(-1)));
        Assert.False(UrlPlaybackRetryPolicy.IsWithinAvailabilityWait(DateTimeOffset.UtcNow.AddSeconds(-3)));
    }
}
