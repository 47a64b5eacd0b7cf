/*
 * Buffers content creates, updates and arbitrary actions, and applies them in order from the
 * lifecycle update loop within a budget of about 5 ms per call. Append routes ids starting with
 * "uf." straight to the user-folder store. It parks any record whose srcid content is not loaded
 * in _links under that srcid, and queues the rest. UpdateContent handles records from the front
 * until the time budget is spent and removes only those it handled, so the rest carry over. A
 * handled update with linked set releases the records parked under its id through FlushSource.
 * Callbacks fire only if the content can be found after its operation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Port.Lifecycle;
using Port.Msg;
using Port.Mqtt;
using Port.Parse;

namespace Port.ContentPrivate
{
    internal class ContentQueue : IUpdater
    {
        /// <summary>
        /// None marks records that only carry an action. Notify does no work for None or Delete.
        /// </summary>
        internal enum Operation
        {
            None,
            Create,
            Update,
            Delete
        }

        /// <summary>
        /// Holds either a content operation with its rules, callback and message metadata, or an
        /// action. The second constructor leaves every content field empty.
        /// </summary>
        private struct Record
        {
            public readonly Operation operation;
            public readonly ContentUpdate update;
            public readonly ContentReceiveRules rules;
            public readonly Action<Api> action;
            public readonly Action<QueryContentResponse> callback;
            public readonly Meta mqttMeta;

            public Record(Operation op, ContentUpdate c, ContentReceiveRules rules, Action<QueryContentResponse> callback, Meta meta)
            {
                this.operation = op;
                this.update = c;
                this.rules = rules;
                this.action = null;
                this.callback = callback;
                this.mqttMeta = meta;
            }

            public Record(Action<Api> a)
            {
                this.operation = Operation.None;
                this.update = null;
                this.rules = ContentReceiveRules.None;
                this.action = a;
                this.callback = null;
                this.mqttMeta = null;
            }
        }

        /// <summary>
        /// The class derives from Attribute because Conditional may only be placed on an attribute
        /// class. Here it is held as an ordinary field.
        /// </summary>
        [Conditional("QUEUE_BENCHMARK")]
        private sealed class Benchmark : Attribute
        {
            long frame = 0;
            long totalCreated = 0;
            double totalElapsed = 0.0;

            /// <summary>
            /// Calls to this method are compiled out unless QUEUE_BENCHMARK is defined. It logs
            /// running averages of created counts and elapsed time per frame.
            /// </summary>
            [Conditional("QUEUE_BENCHMARK")]
            public void Update(int created, int remaining, long elapsed)
            {
                ++frame;
                totalCreated += created;
                totalElapsed += elapsed;
                Api.Logger.Log("ContentQueue " + frame + " avg " + ((double)totalCreated / (double)frame) + " elapsed " + (totalElapsed / (double)frame) + " created " + created + " remaining " + remaining);
            }
        }

        Api _api;
        private readonly ContentLogic _logic;
        private readonly List<Record> _records = new List<Record>();
        private Stopwatch _stopwatch = new Stopwatch();
        private readonly Benchmark _benchmark = new Benchmark();

        private readonly Dictionary<string, List<Record>> _links = new Dictionary<string, List<Record>>();

        public ContentQueue(Api api, ContentLogic logic)
        {
            api.lifecycle.AddUpdater(this, 1000);
            this._api = api;
            this._logic = logic;
        }

        public void Append(Operation op, ContentUpdate c, ContentReceiveRules rules, Action<QueryContentResponse> callback = null, Meta meta = null)
        {
            if (c == null) { return; }

            // User-folder ids are handled at once and never queued. The callback runs only if a
            // folder content comes back.
            if (c.id.StartsWithFast("uf."))
            {
                Content uf = _api._contentLogic.userContent.AddUserFolder(c);
                if (uf != null && callback != null)
                {
                    callback(new QueryContentResponse(c.id, uf, Error.ok));
                }
                return;
            }

            Record r = new Record(op, c, rules, callback, meta);
            // When srcid names content that is not loaded, the record waits in _links. It is
            // applied only when a processed update with linked set has that srcid as its id.
            if (!string.IsNullOrEmpty(c.srcid.value))
            {
                if (_logic.FindContent(c.srcid.value) == null)
                {
                    // The source may not be verified, and linked to the src - but it is due to arrive.
                    this.AddLink(c.srcid.value, r);
                    return;
                }
            }

            _records.Add(r);
        }

        void AddLink(string srcid, Record r)
        {
            List<Record> list;
            if (!_links.TryGetValue(srcid, out list))
            {
                list = new List<Record>();
                _links[srcid] = list;
            }
            list.Add(r);
        }

        /// <summary>
        /// Every update is queued as a Create. Example: with three updates, only the first gets the
        /// callback and the other two get null.
        /// </summary>
        public void Append(List<ContentUpdate> list, ContentReceiveRules rules, Action<QueryContentResponse> callback = null)
        {
            if (list == null) { return; }
            foreach (ContentUpdate upd in list)
            {
                // The callback is for this group as a whole.
                Append(Operation.Create, upd, rules, callback);
                callback = null;
            }
        }

        public void Append(Action<Api> a)
        {
            if (a == null) { return; }
            // Action records share the same FIFO order as content records.
            _records.Add(new Record(a));
        }

        public void Clear()
        {
            // Only the pending queue is emptied. Records parked in _links stay.
            _records.Clear();
        }

        public void Update()
        {
            if (_records.Count < 1)
            {
                return;
            }
            // Time budget in milliseconds for one call.
            long maxMs = 5;
            UpdateContent(maxMs);
        }

        private void UpdateContent(long milliseconds)
        {
            if (_records.Count < 1) { return; }
            RestartTime();
            int index = 0;
            // For each record, the order is: apply the operation, release records parked on it,
            // run the action, then answer the callback. Because of this order, linked records are
            // applied after their source exists.
            foreach (var record in _records)
            {
                Notify(record.operation, record.update, record.rules, record.mqttMeta);
                if (record.update != null && record.update.linked.value)
                {
                    FlushSource(record.update.id);
                }
                if (record.action != null)
                {
                    record.action(_api);
                }
                if (record.update != null && record.callback != null)
                {
                    Content c = _logic.FindContent(record.update.id);
                    if (c != null)
                    {
                        record.callback(new QueryContentResponse(c.id, c, Error.ok));
                    }
                }
                ++index;
                // The time check comes after a record is handled, so each call handles at least
                // one record. Example: with 10 queued records, if the budget runs out after the
                // 4th, index is 4 and six records remain for the next call.
                if (this._stopwatch.ElapsedMilliseconds >= milliseconds) { break; }
            }
            if (index >= _records.Count)
            {
                _records.Clear();
                return;
            }
            _records.RemoveRange(0, index);
        }

        /// <summary>
        /// Parked records are applied at once, outside the time budget. They never carry an action,
        /// because the content Append always sets action to null.
        /// </summary>
        private void FlushSource(string srcid)
        {
            List<Record> list;
            if (!_links.TryGetValue(srcid, out list)) { return; }
            // The entry is removed before the list is processed, so each parked record is applied
            // once.
            _links.Remove(srcid);
            foreach (Record r in list)
            {
                Notify(r.operation, r.update, r.rules, r.mqttMeta);
                if (r.update != null && r.callback != null)
                {
                    Content c = _logic.FindContent(r.update.id);
                    if (c != null)
                    {
                        r.callback(new QueryContentResponse(c.id, c, Error.ok));
                    }
                }
            }
        }

        private void Notify(Operation op, ContentUpdate update, ContentReceiveRules rules, Meta mqttMeta)
        {
            if (op == Operation.None) { return; }
            if (update == null) { return; }
            if (op == Operation.Create)
            {
                this._logic.OnContentCreated(update, false, rules);
                if (mqttMeta != null)
                {
                    // A non-empty rcc in the message metadata hands the created update to the
                    // remote registry, which runs any handlers waiting on that guid.
                    if (!string.IsNullOrEmpty(mqttMeta.rcc))
                    {
                        _logic.remoteRegistry.ContentCreated(mqttMeta.rcc, update);
                    }
                }
            }
            else if (op == Operation.Update)
            {
                this._logic.OnContentUpdated(update, rules, null);
            }
        }

        private void RestartTime()
        {
            _stopwatch.Stop();
            _stopwatch.Reset();
            _stopwatch.Start();
        }
    }
}
