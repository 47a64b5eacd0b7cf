/*
 * Opens the system file manager at a folder: the path itself if it is a directory, otherwise its
 * containing directory.
 */
using System.Diagnostics;
using UnityEngine;

namespace Wild
{
    public static class OS
    {
      
        public static void OpenFolder(string path)
        {
            // File.GetAttributes throws when the path does not exist, so the path must exist.
            var attr = System.IO.File.GetAttributes(path);
            var folder = attr.HasFlag(System.IO.FileAttributes.Directory) ? path : System.IO.Path.GetDirectoryName(path);
            // Only Windows and macOS editor or player are handled; any other platform throws
            // NotImplementedException.
            if (Application.platform == RuntimePlatform.WindowsEditor ||
                Application.platform == RuntimePlatform.WindowsPlayer)
            {
                // The folder is wrapped in quotes so a path with spaces stays one argument.
                Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            else if (Application.platform == RuntimePlatform.OSXEditor ||
                     Application.platform == RuntimePlatform.OSXPlayer)
            {
                Process.Start("open", "\"" + folder + "\"");
            }
            else
                throw new System.NotImplementedException("OS.OpenFolder");
        }
    }
}
