// Stand-in for FSG's iOS Keychain plug-in: a keychain held in memory for the life of the process.
using System.Collections.Generic;

namespace FSG.iOSKeychain
{
    public static class Keychain
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static string GetValue(string key) { lock (values) return key != null && values.TryGetValue(key, out var v) ? v : null; }
        public static void SetValue(string key, string value) { lock (values) values[key] = value; }
        public static void DeleteValue(string key) { lock (values) values.Remove(key); }
    }
}
