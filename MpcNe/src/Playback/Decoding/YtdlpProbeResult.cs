/*
 * Result of looking for the video-site tool: whether it was found and answered, where, its
 * version text, and the folders that were searched (shown when it is missing).
 */
namespace MpcNe.Playback.Decoding;

/// <summary>ResolvedPath and Version are empty strings when Detected is false.</summary>
public readonly record struct YtdlpProbeResult(
    bool Detected,
    string ResolvedPath,
    string Version,
    IReadOnlyList<string> SearchedLocations);
