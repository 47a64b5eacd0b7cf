// Stand-in for Unity's Cloud Diagnostics crash reporter (UnityEngine.CrashReportHandler): there is no service to
// send reports to; the user metadata is kept and can be read back.
using System.Collections.Generic;

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        static readonly Dictionary<string, string> metadata = new Dictionary<string, string>();
        public static void SetUserMetadata(string key, string value)
        {
            lock (metadata) { if (value == null) metadata.Remove(key); else metadata[key] = value; }
        }
        public static string GetUserMetadata(string key)
        {
            lock (metadata) return metadata.TryGetValue(key, out var v) ? v : null;
        }
    }
}
