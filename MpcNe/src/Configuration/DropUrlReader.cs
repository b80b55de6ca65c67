/*
 * Reads a web address out of a drag-and-drop payload. Browsers offer a dragged link or address-bar
 * URL as "UniformResourceLocatorW" (UTF-16) and "UniformResourceLocator" (ANSI), both as a
 * NUL-terminated string in a memory stream, and usually also as plain text. The formats are tried
 * in that order; the first absolute http(s) URL found is returned. Whether the host is one the
 * player supports is left to the caller.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace MpcNe.Configuration;

public static class DropUrlReader
{
    private const string UrlFormatUnicode = "UniformResourceLocatorW";
    private const string UrlFormatAnsi = "UniformResourceLocator";

    /// <summary>The http(s) URL carried by the drop, or null when it carries none.</summary>
    public static string? TryGetUrl(DragEventArgs e)
    {
        var data = e.Data;
        if (data is null)
        {
            return null;
        }

        return AsHttpUrl(ReadFormat(data, UrlFormatUnicode, Encoding.Unicode))
            ?? AsHttpUrl(ReadFormat(data, UrlFormatAnsi, Encoding.UTF8))
            ?? AsHttpUrl(ReadFormat(data, DataFormats.UnicodeText, Encoding.Unicode))
            ?? AsHttpUrl(ReadFormat(data, DataFormats.Text, Encoding.UTF8));
    }

    private static string? ReadFormat(IDataObject data, string format, Encoding streamEncoding)
    {
        try
        {
            if (!data.GetDataPresent(format))
            {
                return null;
            }
            return data.GetData(format) switch
            {
                string text => text,
                MemoryStream stream => streamEncoding.GetString(stream.ToArray()).Split('\0')[0],
                _ => null,
            };
        }
        catch (ExternalException)
        {
            // The source advertised the format but failed to render it (COM error); try the next one.
            return null;
        }
    }

    /// <summary>The first line of <paramref name="text"/> when it is an absolute http or https URL.</summary>
    private static string? AsHttpUrl(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var firstLine = text.Trim().Split('\r', '\n')[0].Trim();
        return Uri.TryCreate(firstLine, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? firstLine
            : null;
    }
}
