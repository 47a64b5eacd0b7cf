/*
 * Matches document requests with their responses by keying records on the request trail joined
 * with "/". Handle registers a handler and reports whether a record already existed, which tells a
 * first request apart from a repeat. Ingest either fails the record for a trail with an exception,
 * or fills records for the returned documents. For each document that carries both a "wid" and a
 * "wdoc", the record sits under the popped trail extended by that wid. A record's handlers fire
 * once per completion and are then cleared.
 */
using System.Collections.Generic;

namespace Port
{
    class DocumentLogic
    {
        readonly Api api;

        readonly Dictionary<string, Record> records = new Dictionary<string, Record>();

        internal DocumentLogic(Api api)
        {
            this.api = api;
        }

        /// <summary>
        /// Returns true when a record for the key already exists; the new handler runs at once if
        /// that record is finished, otherwise it waits. False means a fresh pending record was
        /// created.
        /// </summary>
        internal bool Handle(Trail trail, DocumentResponseHandler handler)
        {
            string key = trail.Flatten("/");
            Record r;
            if (records.TryGetValue(key, out r))
            {
                r.AddHandler(handler);
                r.Handle();
                return true;
            }
            r = new Record
            {
                finished = false
            };
            r.AddHandler(handler);
            this.records[key] = r;
            return false;
        }

        internal void Ingest(Trail trail, System.Exception exception, List<Document> docs)
        {
            if (exception != null)
            {
                IngestException(trail, exception);
                return;
            }
            if (docs != null)
            {
                this.IngestDocuments(trail, docs);
            }
        }

        void IngestException(Trail trail, System.Exception exception)
        {
            string key = trail.Flatten("/");
            Record r;
            if (this.records.TryGetValue(key, out r))
            {
                r.SetException(exception);
                r.Handle();
                // A record is dropped after an exception, so a later Handle for the same trail
                // starts over. Document records stay and serve later handlers.
                this.records.Remove(key);
            }
        }

        void IngestDocuments(Trail trail, List<Document> docs)
        {
            // Documents missing a wid or wdoc are skipped. For the others a record is created if
            // none is pending, so a document can arrive before any handler asks for it.
            var stick = trail.Pop();
            foreach (var i in docs)
            {
                var wid = i.GetString("wid");
                var wdoc = i.Get<Document>("wdoc");
                if (!string.IsNullOrEmpty(wid) && wdoc != null)
                {
                    var sub = Trail.Append(stick, wid);
                    string key = sub.Flatten("/");
                    Record r;
                    if (!this.records.TryGetValue(key, out r))
                    {
                        r = new Record();
                        this.records[key] = r;
                    }
                    r.SetDocument(wdoc);
                    r.Handle();
                }
            }
        }

        class Record
        {
            public System.Exception exception;
            public Document document;
            public bool finished;
            event DocumentResponseHandler handlers;

            public void SetException(System.Exception ex)
            {
                this.exception = ex;
                this.finished = true; // no need to wait for anything else to set in an exceptional case
            }

            public void SetDocument(Document doc)
            {
                this.document = doc;
                this.finished = true; // we consider this record to be finished with a document
            }

            public void AddHandler(DocumentResponseHandler handler)
            {
                if (handler != null)
                {
                    this.handlers += handler;
                }
            }

            public void Handle()
            {
                if (!finished || handlers == null)
                {
                    return;
                }
                if (this.exception == null && this.document == null)
                {
                    return;
                }
                this.handlers(new DocumentResponse(this.exception, this.document));
                // Clearing the event means each handler runs once. The record stays finished, so a
                // handler added later is invoked on the next Handle call.
                this.handlers = null;
            }
        }
    }
}
