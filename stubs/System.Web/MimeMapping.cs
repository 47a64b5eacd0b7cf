// Stand-in for System.Web.MimeMapping (.NET Framework only): the MIME type for a file name's extension.
using System.Collections.Generic;
using System.IO;

namespace System.Web
{
    public static class MimeMapping
    {
        /// <summary>
        /// Only these extensions are known; the .NET Framework table covers several hundred, so
        /// other extensions get application/octet-stream here.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".txt", "text/plain" }, { ".htm", "text/html" }, { ".html", "text/html" }, { ".css", "text/css" },
            { ".csv", "text/csv" }, { ".xml", "text/xml" }, { ".js", "application/javascript" },
            { ".json", "application/json" }, { ".pdf", "application/pdf" }, { ".zip", "application/x-zip-compressed" },
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".bmp", "image/bmp" }, { ".svg", "image/svg+xml" }, { ".tif", "image/tiff" }, { ".tiff", "image/tiff" },
            { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".ogg", "audio/ogg" }, { ".mp4", "video/mp4" },
            { ".mov", "video/quicktime" }, { ".doc", "application/msword" }, { ".xls", "application/vnd.ms-excel" },
            { ".ppt", "application/vnd.ms-powerpoint" },
            { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
        };

        public static string GetMimeMapping(string fileName)
        {
            if (fileName == null) throw new ArgumentNullException(nameof(fileName));
            string type;
            return Types.TryGetValue(Path.GetExtension(fileName), out type) ? type : "application/octet-stream";
        }
    }
}
