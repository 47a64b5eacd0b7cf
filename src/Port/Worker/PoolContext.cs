/*
 * A SynchronizationContext that runs posted callbacks on its own small set of threads. Post adds
 * the callback to one shared Shuttle and wakes every worker; whichever worker pops it first runs
 * it. Send runs the callback at once on the caller's thread. Closing cancels each worker and joins
 * its thread.
 */
using Port.Async;
using Port.Lifecycle;
using System.Collections.Generic;
using System.Threading;

namespace Port.Worker
{
    class PoolContext : SynchronizationContext, ICloser
    {
        private readonly Api Api;
        private readonly List<Worker> Workers = new List<Worker>();
        private readonly Shuttle<Input> Inputs = new Shuttle<Input>();

        public PoolContext(Api api, int workers = 2)
        {
            // Registered as a closer so the worker threads are stopped when the lifecycle closes.
            api.lifecycle.AddCloser(this, -50);
            this.Api = api;
            for (int i = 0; i < workers; ++i)
                Workers.Add(new Worker(Inputs));
        }

        public void Close()
        {
            foreach (var w in Workers)
                w.Close();
            Workers.Clear();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Port.Api.Logger.Log("POST!");
            Inputs.Push(new Input(d, state));
            // Every worker is woken; those that find the queue empty go back to waiting.
            foreach (var w in Workers)
                w.Wakeup();
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Port.Api.Logger.Log("SEND!");
            d(state);
        }

        /// <summary>
        /// Shadows Port.Worker.Input inside this class; it only pairs a callback with its state.
        /// </summary>
        private class Input
        {
            private readonly SendOrPostCallback cb;
            private readonly object state;

            public Input(SendOrPostCallback cb, object state)
            {
                this.cb = cb;
                this.state = state;
            }

            public void Run()
            {
                cb(state);
            }
        }

        private class Worker
        {
            protected readonly CancellationToken ct;
            public System.Threading.Thread Thread;
            private readonly Shuttle<Input> Inputs;
            public readonly CancellationTokenSource cts = new CancellationTokenSource();
            /// <summary>
            /// A Set made while the thread is busy stays signaled until the next WaitOne, so a
            /// wakeup during RunOne is not lost.
            /// </summary>
            private readonly EventWaitHandle Wait = new AutoResetEvent(false);

            public Worker(Shuttle<Input> inputs)
            {
                ct = cts.Token;
                Inputs = inputs;
                Thread = new System.Threading.Thread(Work);
                Thread.Start(this);
            }

            public void Wakeup()
            {
                Wait.Set();
            }

            /// <summary>
            /// Cancels first, then sets the event so a thread blocked in WaitOne wakes, sees the
            /// cancellation and exits, letting Join return.
            /// </summary>
            public void Close()
            {
                cts.Cancel();
                if (Thread != null)
                {
                    try
                    {
                        Wait.Set();
                        Thread.Join();
                    }
                    catch
                    {

                    }
                    Thread = null;
                }
            }

            private static void Work(object data)
            {
                var worker = data as Worker;
                while (!worker.ct.IsCancellationRequested)
                {
                    // Drains the shared queue until it is empty or cancellation is requested, then
                    // sleeps until woken.
                    while (RunOne(worker) && !worker.ct.IsCancellationRequested)
                    {
                    }
                    if (worker.ct.IsCancellationRequested)
                        break;
                    worker.Wait.WaitOne();
                }
            }

            private static bool RunOne(Worker worker)
            {
                var input = worker.Inputs.PopOne();
                if (input == null)
                    return false;
                Port.Api.Logger.Log("RUN SOMETHING");
                input.Run();
                return true;
            }
        }
    }
}
