/*
 * A worker input that deletes files under a directory tree when their last access time is older
 * than a given duration. Run can ask runFn for a marker string. If that marker matches the one
 * saved in gc.json under settingsPath, the pass is skipped. Otherwise the tree is walked, and the
 * marker is saved when the walk was not cancelled. Cancelling through cts stops the walk between
 * files and between directories. Errors are logged and swallowed, and Run reports Finished on
 * every path.
 */
using System;
using System.IO;
using System.Threading;
using Port.Worker;
using SimpleJSON;

namespace Port.FilesPrivate
{
    internal class Gc : Input
    {
        /// <summary>
        /// Public so the owner can cancel. The token is taken from it at construction.
        /// </summary>
        public readonly CancellationTokenSource cts = new CancellationTokenSource();
        protected readonly CancellationToken ct;
        private readonly string settingsPath;
        private readonly string parent;
        private readonly TimeSpan duration;
        private Func<string> runFn;
        const string settingsFilename = "gc.json";
        public Gc(string settingsPath, string parent, TimeSpan duration, Func<string> runFn) : base(default(ConstructArgs))
        {
            this.ct = cts.Token;
            this.settingsPath = settingsPath;
            this.parent = parent;
            this.duration = duration;
            this.runFn = runFn;
        }

        public override Running Run(RunArgs args)
        {
            try
            {
                Api.Logger.Log("Run asset GC");
                string last = runFn != null ? runFn() : null;
                if (!string.IsNullOrEmpty(last))
                {
                    string ls = LastRun(settingsPath);
                    if (ls == last)
                    {
                        Api.Logger.Log("Asset GC abort, already current");
                        return Running.Finished;
                    }
                }
                // Example: with a duration of 7 days, files last accessed 7 or more days before
                // now are deleted. The comparison uses <= 0, so a file exactly at the limit is
                // deleted too.
                DateTime expire = DateTime.Now.Subtract(duration);
                RunDirectory(parent, expire);
                if (!ct.IsCancellationRequested)
                {
                    // The marker is saved only after a full walk, so an interrupted pass runs
                    // again next time even when the marker is the same.
                    if (!string.IsNullOrEmpty(last)) { SaveRun(settingsPath, last); }
                }
            }
            catch (Exception e)
            {
                Api.Logger.Log("Gc error: " + e.Message);
            }
            return Running.Finished;
        }

        private void RunDirectory(string parent, DateTime expire)
        {
            // Files are checked first, then each subdirectory is walked recursively. Directories
            // themselves are never deleted.
            foreach (string file in Directory.EnumerateFiles(parent))
            {
                if (DateTime.Compare(File.GetLastAccessTime(file), expire) <= 0)
                {
                    try
                    {
                        Api.Logger.Log("GC delete " + file);
                        // A failed delete is logged and the walk moves on to the next file.
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        Api.Logger.Log("GC error: " + e.Message);
                    }
                }
                if (ct.IsCancellationRequested) { return; }
            }

            foreach (string d in Directory.EnumerateDirectories(parent))
            {
                RunDirectory(d, expire);
                if (ct.IsCancellationRequested) { return; }
            }
        }

        private static void SaveRun(string settingsPath, string last)
        {
            try
            {
                string path = Path.Combine(settingsPath, settingsFilename);
                JSONClass parent = new JSONClass();
                parent["last"] = last;
                File.WriteAllText(path, parent.ToJSON(0));
            }
            catch (Exception) { }
        }

        private static string LastRun(string settingsPath)
        {
            try
            {
                var text = File.ReadAllText(Path.Combine(settingsPath, settingsFilename));
                var json = JSON.Parse(text);
                var last = json["last"];
                if (last != null) { return last.Value; }
            }
            catch (Exception) { }
            // Returns an empty string when the file is missing or unreadable, or has no "last"
            // key. Run compares only a non-empty marker, so an empty result never causes a skip.
            return "";
        }
    }
}
