/*
 * Binds Ref objects to their content, and defers the callback when the target id is not loaded
 * yet. UseContent binds at once when the content is found. Otherwise it queues the ref under its
 * wref, and the first waiter for an id starts a GetContent work item. When a ContentCreated
 * message arrives through the "_cntcre" subscription, every waiter for that id is bound and called
 * in the order it registered, and the entry is removed.
 */
using System;
using System.Collections.Generic;
using Port.Msg;
using Port.Parse;
using Port.Rest;

namespace Port.ContentPrivate
{
    internal class RefRegistry
    {
        private readonly Api _api;
        private readonly Dictionary<string, Record> _records = new Dictionary<string, Record>();

        internal RefRegistry(Api api)
        {
            this._api = api;
            // The registry subscribes at construction, so it sees every content creation published
            // on the message bus.
            api.msg.Add<ContentCreated>("_cntcre", this.OnContentCreated);
        }

        // Special. In this case, r.getContent might be null because it doesn't exist yet,
        // but when we search for FindContent, it will be not null. 
        internal void UseContent(Ref r, Action<Ref, Content> fn)
        {
            if (r == null) { return; }
            if (string.IsNullOrEmpty(r.wref)) { return; }
            Content c = _api.FindContent(r.wref);
            if (c != null)
            {
                r._content = c;
                fn?.Invoke(r, c);
                return;
            }
            else
            {
                Record rec = FindRecord(r.wref);
                // Only the first waiter for an id starts a fetch. Later waiters join the same
                // record, so one request is made per id while it is pending.
                if (rec == null) { rec = StartRecord(r.wref); }
                rec.refRecords.Add(new RefRecord(r, fn));
            }
        }

        internal void OnContentCreated(ContentCreated created)
        {
            Record rec;
            if (_records.TryGetValue(created.content.id, out rec))
            {
                rec.OnCreated(created.content);
                // The entry is removed after its callbacks run. A later UseContent for the same id
                // finds the content directly or starts a new fetch.
                _records.Remove(created.content.id);
            }
        }

        private Record StartRecord(string dstid)
        {
            Record rec = new Record();
            _records[dstid] = rec;
            _api.RunWork(new GetContent(_api, null, dstid, null, null, false, null, true));
            return rec;
        }

        private Record FindRecord(string dstid)
        {
            Record rec;
            if (_records.TryGetValue(dstid, out rec))
            {
                return rec;
            }
            return null;
        }

        private class Record
        {
            public readonly List<RefRecord> refRecords = new List<RefRecord>();

            public void OnCreated(Content c)
            {
                for (int i = 0; i < refRecords.Count; i++)
                {
                    refRecords[i].OnCreated(c);
                }
            }
        }

        private class RefRecord
        {
            public readonly Ref r;
            public readonly Action<Ref, Content> fn;

            public RefRecord(Ref r, Action<Ref, Content> fn)
            {
                this.r = r;
                this.fn = fn;
            }

            /// <summary>
            /// Both _content and wref are set from the created content, and then the callback runs.
            /// A null ref is skipped.
            /// </summary>
            public void OnCreated(Content c)
            {
                if (r == null) { return; }
                r._content = c;
                r.wref = c.id;
                fn?.Invoke(r, c);
            }
        }
    }
}
