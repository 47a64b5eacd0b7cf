/*
 * Keeps settings as a string dictionary loaded lazily from a JSON file and written back on every
 * change. All access goes through one lock, so calls from different threads run one at a time. A
 * Transaction defers saving until its outermost level ends. Saves go to a temporary file that then
 * replaces the real one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Port.Storage
{
    /// <summary>
    /// Settings kept as one JSON object of strings in a file; each change is written at once
    /// (or once at the end of a Transaction).
    /// </summary>
    internal class File : IStorage
    {
        private readonly string path;
        private readonly object sync = new object();
        /// <summary>
        /// Null until first loaded, and again after a read failure other than bad JSON, so the next
        /// call tries the file again.
        /// </summary>
        private Dictionary<string, string> values;
        /// <summary>
        /// Nesting depth of Transaction; Save writes nothing while it is above zero.
        /// </summary>
        private int transactions;

        public File(string path)
        {
            this.path = path;
        }

        public string GetString(string key, StorageAccess access = StorageAccess.Open)
        {
            lock (sync)
            {
                string v;
                return Load().TryGetValue(key, out v) ? v : null;
            }
        }

        public bool SetString(string key, string value)
        {
            lock (sync)
            {
                Load()[key] = value;
                // The new value stays in memory even when the write fails and false is returned.
                return Save();
            }
        }

        public bool DeleteValue(string key)
        {
            lock (sync)
            {
                // Removing a missing key returns false and writes nothing.
                if (!Load().Remove(key))
                    return false;
                return Save();
            }
        }

        public void Transaction(Action<IStorage> fn)
        {
            lock (sync)
            {
                transactions++;
                try
                {
                    // Calls from fn re-enter the same lock on this thread, and their Saves are
                    // deferred.
                    fn(this);
                }
                finally
                {
                    transactions--;
                    // Runs even when fn throws; in nested transactions only the outermost one
                    // actually writes.
                    Save();
                }
            }
        }

        private Dictionary<string, string> Load()
        {
            if (values != null)
                return values;
            values = new Dictionary<string, string>();
            try
            {
                if (System.IO.File.Exists(path))
                    values = JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(path)) ?? values;
            }
            catch (Exception e)
            {
                Api.Logger?.LogError("Storage.File read " + path + " error=" + e.Message);
                // Malformed JSON keeps the empty dictionary, so the next save overwrites the file;
                // other errors return a throwaway dictionary whose changes are never saved.
                if (!(e is JsonException))
                {
                    values = null;
                    return new Dictionary<string, string>();
                }
            }
            return values;
        }

        private bool Save()
        {
            if (transactions > 0)
                return true;
            if (values == null)
                return false;
            try
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Writing to a temporary file and then moving it over the target avoids leaving a
                // half-written settings file.
                var tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, JsonConvert.SerializeObject(values, Formatting.Indented));
                System.IO.File.Move(tmp, path, true);
                return true;
            }
            catch (Exception e)
            {
                Api.Logger?.LogError("Storage.File write " + path + " error=" + e.Message);
                return false;
            }
        }
    }
}
