// Stand-in for UnityEngine.SystemInfo (this machine's values where .NET can tell them; no graphics device) and
// UnityEngine.Random (Unity's ranges).
using System;
using System.IO;

namespace UnityEngine
{
    public static class SystemInfo
    {
        static string Read(string path) { try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } }
        const string unsupportedIdentifier = "n/a";
        public static string deviceModel => Read("/sys/devices/virtual/dmi/id/product_name") is string p && p.Length > 0 ? p : unsupportedIdentifier;
        // in megabytes, as Unity gives it
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int graphicsMemorySize => 0;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        static readonly object gate = new object();
        public static float value { get { lock (gate) return (float)rng.NextDouble(); } }
        // both ends included
        public static float Range(float minInclusive, float maxInclusive) { lock (gate) return minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive); }
        // max excluded; an empty range gives min
        public static int Range(int minInclusive, int maxExclusive) { lock (gate) return maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : minInclusive; }
    }
}
