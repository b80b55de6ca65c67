/*
 * A chapter mark read from the container: where it starts on the media clock and its title.
 */
namespace MpcNe.Playback.Decoding;

public sealed record VideoChapter(TimeSpan Start, string? Title);
