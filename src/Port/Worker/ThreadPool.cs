/*
 * Runs Input items on a fixed set of worker threads and hands their Output items to the thread
 * that calls Update. Push picks a thread: the one already holding pending work with the same
 * affinity, otherwise the least-loaded thread that the item's channel allows. Each thread keeps a
 * list of active items and runs the highest-priority one again and again until all report
 * Finished. Finished affinities come back through a shared queue and are counted down in Update;
 * _affinities is read and written only in Push and Update.
 */
using Port.Async;
using Port.Lifecycle;
using System.Threading;
using System;
using System.Collections.Generic;
using Port.WorkerPrivate;

namespace Port.Worker
{
    class ThreadPool : ICloser, IUpdater
    {
        static ThreadDebug ThreadDebug = new ThreadDebug();

        /// <summary>
        /// The thread an affinity is bound to and how many pushed items with it have not yet
        /// finished.
        /// </summary>
        class AffinityRecord
        {
            public int thread_idx { get; set; }
            public int op_count { get; set; }

            public AffinityRecord(int thread_idx)
            {
                this.thread_idx = thread_idx;
                this.op_count = 0;
            } 
        }

        /// <summary>
        /// One worker thread with its own input and output queues; Push adds input and Update
        /// drains output.
        /// </summary>
        class ThreadRunner
        {
            public readonly int idx;
            private readonly Shuttle<String> finishedAffinities;
            private Thread _workThread;
            /// <summary>
            /// Size of the active list, published by the worker while running and reset to zero
            /// when the list empties.
            /// </summary>
            private long _load;

            private WorkerProfilingHooks _profHooks;

            public readonly Shuttle<Input> input = new Shuttle<Input>();
            public readonly Shuttle<Output> output = new Shuttle<Output>();

            /// <summary>
            /// Volatile so the worker loop sees Stop's write.
            /// </summary>
            private volatile bool _running = true;

            private readonly EventWaitHandle _wait = new AutoResetEvent(false);

            public ThreadRunner(int idx, Shuttle<string> finishedAffinities, WorkerProfilingHooks profHooks = null)
            {
                this.idx = idx;
                this.finishedAffinities = finishedAffinities;
                _profHooks = profHooks;
                _workThread = new Thread(Work);
                _workThread.Start(this);
            }

            /// <summary>
            /// Approximate load read from other threads: the active count last published by the
            /// worker plus the input queue's PushedCount.
            /// </summary>
            public long Load() { return Interlocked.Read(ref _load) + input.PushedCount(); }

            public void Push(Input v)
            {
                input.Push(v);
                _wait.Set();
            }

            

            /// <summary>
            /// Clears _running, then signals so a waiting thread wakes and exits after its current
            /// item; items still active are not run, and Join blocks until the thread ends.
            /// </summary>
            public void Stop()
            {
                _running = false;
                if (_workThread != null)
                {
                    try
                    {
                        _wait.Set();
                        _workThread.Join();
                    }
                    catch (Exception)
                    {

                    }
                    _workThread = null;
                }
            }

            /// <summary>
            /// ThreadStorage lives as long as the thread and is closed after the loop, disposing
            /// IDisposable values stored in it.
            /// </summary>
            private static void Work(object data)
            {
                var runner = data as ThreadRunner;
                var storage = new ThreadStorage();
                var looper = new Looper(runner, storage, runner.finishedAffinities);
#pragma warning disable
                if (runner._profHooks?.onThreadStarted != null)
                    runner._profHooks.onThreadStarted(runner._workThread);
#pragma warning restore

                while (runner._running)
                {
                    looper.Run();
                    // Skips the wait after Stop so the thread exits right away.
                    if (runner._running)
                        runner._wait.WaitOne();

                }
                storage.Close();
                runner._profHooks?.onThreadStopped?.Invoke(runner._workThread);
            }

            /// <summary>
            /// Runs only on the worker thread; active holds items taken from the input queue that
            /// have not finished yet.
            /// </summary>
            class Looper
            {
                private readonly ThreadRunner runner;
                private readonly ThreadStorage storage;
                private readonly Input.RunArgs runargs;
                private Shuttle<string> finishedAffinities;

                private readonly List<Input> active = new List<Input>();

                public Looper(ThreadRunner r, ThreadStorage storage, Shuttle<string> finishedAffinities)
                {
                    this.runner = r;
                    this.storage = storage;
                    this.runargs = new Input.RunArgs(storage, r.output);
                    this.finishedAffinities = finishedAffinities;
                }

                public void Run()
                {
                    while (runner._running)
                    {
                        if (!SafeRunOne())
                            break;
                    }
                    Interlocked.Exchange(ref runner._load, 0);
                }

                private bool SafeRunOne()
                {
                    try
                    {
                        return RunOne();
                    } 
                    catch ( Exception ex)
                    {
                        Api.Logger.LogError("ThreadPool.Run error=" + ex.Message);
                    }
                    // After an error outside an item's Run the loop keeps going.
                    return true;
                }

                private bool RunOne()
                {

                    // Appends newly pushed items to active without dropping unfinished ones.
                    runner.input.PopTo(active, clear: false);
                    if (active.Count < 1)
                        return false;

                    Interlocked.Exchange(ref runner._load, active.Count);
                    
                    Input op = null;
                    int op_drop_idx = -1;

                    int best_idx = FindNext(active);
                    if (best_idx >= 0)
                    {
                        op = active[best_idx];

                        runner._profHooks?.onWorkStarted?.Invoke(op);
                        ThreadDebug.Push(op);
                        Running running;
                        try
                        {
                            // An item that returns More stays in active and competes again by
                            // priority on the next pass, so long jobs interleave with others.
                            running = op.Run(runargs);
                        }
                        catch (Exception ex)
                        {
                            Api.Logger.LogError("ThreadPool.Run error=" + ex.Message);
                            // An item that throws counts as finished, so it is not run again.
                            running = Running.Finished;
                        }
                        ThreadDebug.Pop(op);
                        runner._profHooks?.onWorkStopped?.Invoke(op);
                        if (running == Running.Finished)
                            op_drop_idx = best_idx;
                    }

                    if (op_drop_idx >= 0)
                    {
                        var affinity = op.affinity;
                        if (!string.IsNullOrEmpty(affinity))
                        {
                            // Sent back so Update can count down this affinity's pending items.
                            finishedAffinities.Push(affinity);
                        }

                        active.RemoveAt(op_drop_idx);
                    }

                    // True keeps Looper.Run going; false sends the thread back to waiting.
                    return active.Count > 0;
                }

                /// <summary>
                /// Priorities [2, 5, 5] pick index 1, the first of the equal highest; [2, -1, 9]
                /// stops at index 1 at once. A non-empty list never gives -1.
                /// </summary>
                private int FindNext(List<Input> active)
                {
                    int biggest = -1;
                    int biggest_idx = -1;
                    for (int i = 0; i < active.Count; ++i)
                    {
                        var curr = active[i];
                        int curr_priority = curr.priority;
                        if (curr_priority < 0)
                            return i; // Negative priority runs first, an early return
                        else if (curr_priority > biggest)
                        {
                            biggest = curr_priority;
                            biggest_idx = i;
                        }
                    }
                    return biggest_idx;
                }
            }
        }

        private readonly Api api;
        private readonly Channels[] channels;
        private readonly List<ThreadRunner> _threads = new List<ThreadRunner>();

        /// <summary>
        /// Maps an affinity key to its thread and pending count; an entry is removed when its count
        /// reaches zero.
        /// </summary>
        private Dictionary<string, AffinityRecord> _affinities = new Dictionary<string, AffinityRecord>();
        private readonly Shuttle<string> _finishedAffinities = new Shuttle<string>();

        internal ThreadPool(Api api)
        {
            api.lifecycle.AddCloser(this,-50);
            api.lifecycle.AddUpdater(this, -50);
            this.api = api;
            channels = Channels.Build();
        }

        /// <summary>
        /// Thread count comes from the channel table: the up-to-eight layout's highest index, 8,
        /// gives nine threads. Close runs first, so calling Start again replaces the existing
        /// threads.
        /// </summary>
        public void Start(WorkerProfilingHooks profHooks)
        {
            int max = 0;
            foreach (var c in channels)
                c.GetMax(ref max);


            Close();

            int count = max + 1;
            for (int i = 0; i < count; ++i)
            {
                _threads.Add(new ThreadRunner(i, _finishedAffinities, profHooks));
            }
        }
        public void Close()
        {
            ThreadDebug.Report();

            foreach (var t in _threads)
                t.Stop();
            _threads.Clear();
        }

        /// <summary>
        /// Applies finished affinities before running outputs, then runs the collected outputs in
        /// thread order; an output that throws is logged and rethrown, so later outputs of this
        /// batch are not run.
        /// </summary>
        public void Update()
        {
            UpdateAffinities();

            List<Output> outs = PopOuts();

            if (outs == null || outs.Count < 1)
                return;

            foreach (var o in outs)
            {
                try
                {
                    o.Run(api);
                }
                catch (Exception ex)
                {
                    Api.Logger.LogError("ThreadPool.Update for " + GetNameFor(o) + "=" + ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Two finished reports for an affinity with op_count 2 bring it to zero and remove the
        /// record, so the next push of it picks a thread afresh.
        /// </summary>
        private void UpdateAffinities()
        {
            var finished = _finishedAffinities.PopFast();
            
            if (finished == null || finished.Count < 1)
                return;

            foreach ( var affi in finished)
            {
                AffinityRecord ar;
                if (_affinities.TryGetValue(affi, out ar))
                {
                    ar.op_count--;
                    if (ar.op_count <= 0)
                    {
                        _affinities.Remove(affi);
                    }
                }
            }
        }

        private static string GetNameFor(Output o)
        {
            try
            {
                return o.GetType().Name;
            } catch ( Exception)
            {

            }
            return "?";
        }

        /// <summary>
        /// Inputs pushed before Start, and null inputs, are dropped; with one thread no affinity is
        /// recorded.
        /// </summary>
        public void Push(Input input)
        {
            if (_threads.Count < 1 || input == null)
                return;


            if (_threads.Count == 1)
            {
                _threads[0].Push(input);
                return;
            }

            ThreadRunner runner = null;

            var affinity = input.affinity;
            AffinityRecord rec;
            if (!string.IsNullOrEmpty(affinity) &&
                _affinities.TryGetValue(affinity, out rec))
            {
                // Affinity exists.
                if (rec.thread_idx >= 0 && rec.thread_idx < _threads.Count)
                {
                    // A recorded index outside the current thread list falls back to FindRunner.
                    runner = _threads[rec.thread_idx];
                }
            }

            if (runner == null)
            {
                // Affinity does not exist, must create it.
                runner = FindRunner(input);
            }

            // Two pushes of asset "x" before either finishes give op_count 2 on one thread; the
            // record goes only after both finish.
            if (!string.IsNullOrEmpty(affinity))
            {
                if (!_affinities.TryGetValue(affinity, out rec))
                {
                    rec = new AffinityRecord(runner.idx);
                    _affinities[affinity] = rec;
                }
                rec.op_count++;
            }
            
            runner.Push(input);
        }

        /// <summary>
        /// Starts with the channel's first thread and looks further only while the current pick has
        /// load above zero, switching only to a strictly lighter thread; loads [2, 0, 0] pick the
        /// second thread and stop.
        /// </summary>
        private ThreadRunner FindRunner(Input input)
        {
            var targets = channels[(int)input.channels].data;
            var runner = _threads[targets[0]];
            var load = runner.Load();
            for (int i = 1; i < targets.Length; ++i)
            {
                if (load < 1)
                    break;

                var newIdx = targets[i];
                var newRunner = _threads[newIdx];
                var newLoad = newRunner.Load();
                if (newLoad < load)
                {
                    // New lowest load thread found.
                    runner = newRunner;
                    load = newLoad;
                }
            }

            return runner;
        }

        /// <summary>
        /// Returns null when no runner has output.
        /// </summary>
        private List<Output> PopOuts()
        {
            List<Output> totals = null;
            foreach (var runner in _threads)
            {
                var pops = runner.output.PopFast();
                if (pops != null && pops.Count > 0)
                {
                    if (totals == null)
                        totals = new List<Output>();
                    totals.AddRange(pops);
                }
            }
            return totals;
        }

    }

    /// <summary>
    /// Per-thread key-value store given to each Input through RunArgs; IDisposable values are
    /// disposed when the thread stops.
    /// </summary>
    public class ThreadStorage
    {
        internal void Close()
        {
            foreach (var kp in data)
            {
                var disp = kp.Value as IDisposable;
                if (disp != null)
                    disp.Dispose();
            }
            data.Clear();
        }

        public readonly Dictionary<string, Object> data = new Dictionary<string, Object>();

        /// <summary>
        /// A missing key gives default(T); a stored value of another type throws
        /// InvalidCastException.
        /// </summary>
        internal T Get<T>(string name)
        {
            Object t;
            if (data.TryGetValue(name, out t))
                return (T)t;
            return default(T);
        }
    }
}
