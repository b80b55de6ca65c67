namespace MpcNe.Configuration;

/// <summary>
/// Single source of truth for the video file extensions MPC-NE will accept,
/// used to build the file-open dialog filter and to validate video playback targets.
/// </summary>
/// <remarks>
/// All extensions below are containers for content FFmpeg can decode (typically
/// H.264, H.265/HEVC, MPEG-2, VC-1, VP8, VP9, AV1). Audio-only files (.mp3, .flac, etc.)
/// are intentionally excluded — they continue to be opened by the audio pipeline.
/// DVD video files (.vob, .ifo) are included.
/// </remarks>
public static class SupportedVideoFormats
{
    /// <summary>
    /// Extensions (without the leading dot). Lowercase but case-insensitive when
    /// compared by the runtime.
    /// </summary>
    public static readonly IReadOnlyList<string> Extensions = new[]
    {
        // Common containers
        "mp4", "m4v", "mkv", "webm", "avi", "mov", "wmv", "flv",
        // Transport streams
        "ts", "m2ts", "mts",
        // MPEG program streams
        "mpg", "mpeg",
        // DVD
        "vob",
        // Ogg video
        "ogv",
        // 3GP (older mobile)
        "3gp",
        // DVD info files
        "ifo",
    };

    /// <summary>
    /// Dotted, case-insensitive extension set (with the "." prefix), convenient
    /// for <c>Path.GetExtension</c> checks.
    /// </summary>
    public static readonly HashSet<string> DottedExtensions =
        new(Extensions.Select(e => "." + e), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filter pattern for the standard Windows file dialogs,
    /// e.g. <c>*.mp4;*.mkv;*.webm;…</c>.
    /// </summary>
    public static string FilterPattern =>
        string.Join(";", Extensions.Select(e => "*." + e));
}
