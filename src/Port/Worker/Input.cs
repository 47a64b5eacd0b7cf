/*
 * Base class for work items run by ThreadPool, holding an optional cancel source and priority, an
 * affinity key and the channel that limits which threads may run it. Run receives per-thread
 * storage and an output queue and returns Finished, or More to be run again on a later pass.
 */
using Port.Async;
using Port.Parse;

namespace Port.Worker
{
    public abstract class Input
    {
        public struct ConstructArgs
        {
            public ICancelable cancelable;
            public IPriority priority;
            public ConstructArgs(ICancelable c, IPriority p = null)
            {
                cancelable = c;
                priority = p;
            }
        }

        public struct RunArgs
        {
            public readonly ThreadStorage storage;
            public readonly Shuttle<Output> output;
            public RunArgs(ThreadStorage storage, Shuttle<Output> output)
            {
                this.storage = storage;
                this.output = output;
            }
        }

        private readonly ICancelable _canceleable;
        private readonly IPriority _priority;


        public abstract Running Run(RunArgs args);

        public ICancelable canceleable { get { return _canceleable; } }

        public string affinity { get; protected set; }
        public Port.Work.Thread channels { get; set; }

        public bool canceled
        {
            get
            {
                // Without a cancelable the item is never canceled.
                if ( _canceleable == null)
                    return false;
                return _canceleable.IsCanceled();
            }
        }
          
        public int priority
        {
            get
            {
                // With no priority source the item gets -1, which FindNext treats as most urgent
                // and runs first.
                if (_priority == null)
                    return -1;
                return _priority.Priority();
            }
        }

        /// <summary>
        /// Copies cancelable, priority, affinity and channels, so the new item is routed the same
        /// way as o.
        /// </summary>
        public Input(Input o)
        {
            this._canceleable = o._canceleable;
            this.affinity = o.affinity;
            this.channels = o.channels;
            this._priority = o._priority;
        }
        /// <summary>
        /// affinity and channels keep their defaults, null and the enum's zero value, unless set
        /// later.
        /// </summary>
        public Input(ConstructArgs args)
        {
            this._canceleable = args.cancelable;
            this._priority = args.priority;
        }
    }
}
