// Stand-in for UnityEngine.Profiling.Profiler: no profiler to send to.
using System;
using System.Collections.Generic;

namespace UnityEngine.Profiling
{
    // Profiler markers have no profiler to go to; sample nesting is kept so callers' pairs can be checked.
    public static class Profiler
    {
        [ThreadStatic] static Stack<string> samples;
        public static bool enabled { get; set; }
        public static void BeginSample(string name) => (samples ??= new Stack<string>()).Push(name);
        public static void BeginSample(string name, Object targetObject) => BeginSample(name);
        public static void EndSample() { if (samples != null && samples.Count > 0) samples.Pop(); }
        public static void BeginThreadProfiling(string threadGroupName, string threadName) { }
        public static void EndThreadProfiling() { }
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}
