using System;
using System.Collections.Generic;
using System.IO;

namespace Ease
{
    /// <summary>
    /// Maps a file name's extension to the content type sent for it.
    /// </summary>
    public static class MimeMapping
    {
        static Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" },
            { ".htm", "text/html" },
            { ".css", "text/css" },
            { ".js", "application/javascript" },
            { ".json", "application/json" },
            { ".txt", "text/plain" },
            { ".xml", "text/xml" },
            { ".svg", "image/svg+xml" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".ico", "image/x-icon" },
            { ".webp", "image/webp" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" },
            { ".wav", "audio/wav" },
            { ".mp3", "audio/mpeg" },
            { ".pdf", "application/pdf" },
            { ".zip", "application/zip" },
        };

        /// <summary>
        /// The content type for a file name, or application/octet-stream for an unknown extension.
        /// </summary>
        public static string GetMimeMapping(string fileName)
        {
            return _map.TryGetValue(Path.GetExtension(fileName), out var type) ? type : "application/octet-stream";
        }
    }
}
