/*
 * Keeps one ordered list of accepted audio extensions and derives two views from it: a
 * case-insensitive dotted set for extension lookups and a semicolon-joined wildcard pattern for
 * file dialog filters. Because both views are built from Extensions, adding an extension to that
 * list updates validation and the dialog together. DottedExtensions is built once, when the type
 * is initialized, while FilterPattern is rebuilt on each read.
 */
namespace MpcNe.Configuration;

/// <summary>
/// Single source of truth for the audio file extensions MPC-NE will accept,
/// used to build the file-open dialog filter and to validate playback targets.
/// </summary>
/// <remarks>
/// Lossless and lossy formats are all placed on the same list.
/// </remarks>
public static class SupportedAudioFormats
{
    /// <summary>
    /// Extensions (without the leading dot). Lowercase but case-insensitive when
    /// compared by the runtime.
    /// </summary>
    public static readonly IReadOnlyList<string> Extensions = new[]
    {
        // PCM
        "wav", "w64",
        // FLAC
        "flac",
        // Lossy compressed
        "mp3", "m4a", "m4b", "aac", "ogg", "oga", "opus", "wma",
        // Other formats and containers
        "dsf", "dff", "ape", "aif", "aiff", "tak", "wv", "tta", "mka",
    };

    /// <summary>
    /// Dotted, case-insensitive extension set (with the "." prefix), convenient
    /// for <c>Path.GetExtension</c> checks.
    /// </summary>
    public static readonly HashSet<string> DottedExtensions =
        new(Extensions.Select(e => "." + e), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filter pattern for the standard Windows file dialogs,
    /// e.g. <c>*.wav;*.w64;*.flac;…</c>.
    /// </summary>
    public static string FilterPattern =>
        string.Join(";", Extensions.Select(e => "*." + e));

    /// <summary>
    /// Builds the file dialog filter string, e.g.
    /// <c>"Audio Files|*.wav;*.flac;…|All Files|*.*"</c>.
    /// </summary>
    public static string BuildOpenFileDialogFilter(string audioFilesLabel, string allFilesLabel)
    {
        // The result is two label/pattern pairs joined by "|", the layout Windows file dialog
        // filters expect. For example, the labels "Audio" and "All" give
        // "Audio|*.wav;*.w64;*.flac;…|All|*.*". A label that itself contained "|" would shift the
        // pairs out of step.
        return $"{audioFilesLabel}|{FilterPattern}|{allFilesLabel}|*.*";
    }
}
