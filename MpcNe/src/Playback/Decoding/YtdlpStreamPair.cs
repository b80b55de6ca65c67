/*
 * What the video-site tool resolves a watch URL to: the stream links the player opens, the title
 * and extractor for display, and when the chosen streams become available.
 */
namespace MpcNe.Playback.Decoding;

/// <summary>
/// AudioUrl is null when VideoUrl carries both video and audio (a muxed format).
/// VideoPublishedAt is the time the chosen streams become available (the formats'
/// available_at), or null when the tool gave none.
/// </summary>
public sealed record YtdlpStreamPair(
    string VideoUrl,
    string? AudioUrl,
    string? Title,
    string? Extractor,
    DateTimeOffset? VideoPublishedAt);
