/*
 * Models one open file panel at a time: creating a panel cancels whichever panel was open, and the
 * new one stays current until Submit or Cancel answers its callback and clears it. OpenFilePanel
 * and SaveFilePanel differ only in the flags and texts they pass. Save panels skip the extension
 * check on submit but add a missing extension. Nothing here draws the panel; a caller reads its
 * fields and reports the user's choice.
 */
using System;
using System.IO;
using System.Linq;

namespace Wild
{
    /// <summary>
    /// A file panel that is open: it waits for the user's choice (Submit) or Cancel and then answers its caller
    /// once, as (canceled, path); several chosen files come as one string joined by Separator.
    /// </summary>
    public class FileBrowserInstance
    {
        public const string Separator = ",pygmymonkey_separator,";

        // the panel on screen, if any
        public static FileBrowserInstance current { get; private set; }

        public readonly string title;
        public readonly string message;
        public readonly string startPath;
        public readonly string defaultName;
        public readonly string buttonName;
        public readonly string[] extensions;
        public readonly bool save;
        public readonly bool multiSelect;
        public bool modal { get; private set; }
        public bool isOpen => current == this;

        readonly Action<bool, string> onDone;

        internal FileBrowserInstance(string title, string message, string startPath, string defaultName, string[] extensions,
            string buttonName, bool save, bool multiSelect, Action<bool, string> onDone)
        {
            this.title = title;
            this.message = message;
            this.startPath = startPath;
            this.defaultName = defaultName;
            this.extensions = extensions ?? new string[0];
            this.buttonName = buttonName;
            this.save = save;
            this.multiSelect = multiSelect;
            this.onDone = onDone;

            // The old panel must be canceled while it is still current, since Cancel answers only
            // when isOpen; its callback then gets canceled = true.
            current?.Cancel();
            current = this;
        }

        public void Modal()
        {
            modal = true;
        }

        // Whether the panel lists this file: its extension is one of the panel's (any, if it has none).
        public bool Accepts(string path)
        {
            // A null path reads as empty. Worked: "a/b.PNG" against {".png"} compares "PNG" with
            // "png", ignoring case and leading dots, so it matches.
            string extension = Path.GetExtension(path ?? "").TrimStart('.');
            return extensions.Length == 0 || extensions.Any(e => string.Equals(e.TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase));
        }

        public void Submit(params string[] paths)
        {
            // A panel that has already been answered or replaced ignores further calls, so its
            // callback runs at most once.
            if (!isOpen) return;
            if (paths == null || paths.Length == 0 || (!multiSelect && paths.Length > 1) || (!save && !paths.All(Accepts)))
                throw new ArgumentException("The panel does not offer these files", nameof(paths));

            // Only paths[0] is kept; save panels from SaveFilePanel are single-select, so it is
            // the only path. "notes" with {".txt"} becomes "notes.txt".
            if (save && extensions.Length > 0 && string.IsNullOrEmpty(Path.GetExtension(paths[0])))
                paths = new[] { paths[0] + "." + extensions[0].TrimStart('.') };

            // Cleared before the callback, so a panel opened from inside the callback does not
            // cancel this one and make it answer a second time.
            current = null;
            onDone?.Invoke(false, string.Join(Separator, paths));
        }

        public void Cancel()
        {
            if (!isOpen) return;
            current = null;
            onDone?.Invoke(true, "");
        }
    }

    public static class FileBrowserExtensions
    {
        public static FileBrowserInstance OpenFilePanel(string title, string startPath, string[] extensions, string buttonName,
            Action<bool, string> onDone, bool multiSelect = false)
        {
            return new FileBrowserInstance(title, null, startPath, null, extensions, buttonName, false, multiSelect, onDone);
        }

        public static FileBrowserInstance SaveFilePanel(string title, string message, string startPath, string defaultName,
            string[] extensions, string buttonName, Action<bool, string> onDone)
        {
            return new FileBrowserInstance(title, message, startPath, defaultName, extensions, buttonName, true, false, onDone);
        }
    }
}
