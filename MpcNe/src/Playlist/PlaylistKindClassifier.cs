using System.Collections.Generic;
using System.IO;
using MpcNe.Configuration;

namespace MpcNe.Playlist;

public static class PlaylistKindClassifier
{
    // URLs are classified as video content.
    public static bool IsVideoFile(string filePath)
    {
        if (string.IsNullOrEmpty(filePath))
        {
            return false;
        }

        if (PlaylistEntry.IsUrl(filePath))
        {
            return true;
        }

        string ext = Path.GetExtension(filePath);
        if (string.IsNullOrEmpty(ext))
        {
            return false;
        }

        return SupportedVideoFormats.DottedExtensions.Contains(ext);
    }

    public static PlaylistKind Classify(IEnumerable<string> filePaths)
    {
        foreach (string path in filePaths)
        {
            if (IsVideoFile(path))
            {
                return PlaylistKind.Video;
            }
        }
        return PlaylistKind.Music;
    }
}
