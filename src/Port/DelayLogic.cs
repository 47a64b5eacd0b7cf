/*
 * Runs callbacks once their deadline has passed. Add stores a record, keeps the list sorted by
 * deadline and registers this object as a lifecycle updater. Each Update runs every due record
 * from the front of the list and skips any that were cancelled. Once the list is empty, Update
 * unregisters itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Port
{
    class DelayLogic : Lifecycle.IUpdater
    {
        readonly Api api;

        readonly List<Record> Records = new List<Record>();

        internal DelayLogic(Api api)
        {
            this.api = api;
        }

        /// <summary>
        /// A null token source is replaced by a new one and returned so the caller can cancel
        /// later. Cancelling only suppresses the callback; the record still waits for its deadline
        /// before leaving the list.
        /// </summary>
        public CancellationTokenSource Add(DateTime deadline, Action<DelayParams> fn, CancellationTokenSource cts)
        {
            if (cts == null)
            {
                cts = new CancellationTokenSource();
            }
            var rec = new Record
            {
                Cancellation = cts,
                Deadline = deadline,
                Fn = fn
            };
            this.Records.Add(rec);
            // Sorting after every insert keeps the earliest deadline at index 0, which TryRunOne
            // relies on.
            this.Sort();
            this.api.lifecycle.AddUpdater(this);
            return cts;
        }

        public void Update()
        {
            if (this.Records.Count < 1)
            {
                this.api.lifecycle.RemoveUpdater(this);
                return;
            }
            var now = DateTime.Now;
            while (TryRunOne(now))
            {
                // get all calls that need to run due to time that might have elapsed
            }
        }

        bool TryRunOne(DateTime now)
        {
            if (this.Records.Count < 1)
            {
                return false;
            }
            var rec = this.Records[0];
            if (DateTime.Compare(now, rec.Deadline) >= 0)
            {
                if (!rec.Cancellation.IsCancellationRequested)
                {
                    rec.Fn(new DelayParams
                    {
                        api = this.api,
                        cancellation = rec.Cancellation
                    });
                }
                // The record is removed whether it ran or was cancelled, so returning true moves
                // the loop on to the next record.
                this.Records.RemoveAt(0);
                return true;
            }
            return false;
        }

        void Sort()
        {
            this.Records.Sort((Record x, Record y) => x.Deadline.CompareTo(y.Deadline));
        }

        class Record
        {
            public CancellationTokenSource Cancellation;
            public DateTime Deadline;
            public Action<DelayParams> Fn;
        }

    }
}
