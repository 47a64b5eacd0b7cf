/*
 * Optional callbacks ThreadPool calls when worker threads start and stop and around each item's
 * Run.
 */
using System;

namespace Port.Worker
{
    public class WorkerProfilingHooks
    {
        public Action<System.Threading.Thread> onThreadStarted;
        public Action<System.Threading.Thread> onThreadStopped;
        public Action<Input> onWorkStarted;
        public Action<Input> onWorkStopped;
    }
}
