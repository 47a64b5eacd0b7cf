/*
 * ThreadPool calls Push and Pop around each item's Run and Report on close; all three bodies are
 * empty.
 */
using System.Collections.Generic;

namespace Port.WorkerPrivate
{
    class ThreadDebug
    {

        private readonly object locker = new object();
        private readonly Dictionary<string, long> ops = new Dictionary<string, long>();

        public void Push(object _op) { }
        public void Pop(object _op) { }
        public void Report() {}
    }
}
