/*
 * Maps a file name's extension to a FileFormat, ignoring case. Empty names, names with no
 * extension and unlisted extensions give Unknown. Only the last extension counts, so "a.tar.PNG"
 * gives Png.
 */
using System.IO;

namespace Port
{
    internal static class FormatTools
    {
        public static FileFormat GetFormat(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return FileFormat.Unknown;

            string ext = Path.GetExtension(filename);
            if (string.IsNullOrEmpty(ext))
                return FileFormat.Unknown;

            ext = ext.ToLower();
            switch (ext)
            {
                case ".jpg":
                case ".jpeg":
                    return FileFormat.Jpg;
                case ".png":
                    return FileFormat.Png;
                case ".unityscene":
                    return FileFormat.UnityScene;
                default:
                    return FileFormat.Unknown;
            }
        }
    }
}
