/*
 * Holds handlers keyed by a guid that wait for a content creation reported under that guid.
 * ContentQueue calls ContentCreated with the rcc taken from message metadata. A guid's handlers
 * fire once, and then its entry is removed.
 */
using System.Collections.Generic;

namespace Port.ContentPrivate
{
    internal class RemoteRegistry
    {
        private readonly Api _api;
        private readonly Dictionary<string, Record> _records = new Dictionary<string, Record>();

        internal RemoteRegistry(Api api)
        {
            this._api = api;
        }

        internal void AddContentCreated(string guid, RemoteContentCreated rcc)
        {
            if (string.IsNullOrEmpty(guid) || rcc == null) { return; }
            Record r;
            if (_records.TryGetValue(guid, out r))
            {
                r.OnCreated += rcc;
                // Record is a struct, so TryGetValue returns a copy. The added handler reaches the
                // dictionary only through this write-back.
                _records[guid] = r;
                return;
            }
            r = default(Record);
            r.OnCreated += rcc;
            _records[guid] = r;
        }

        internal void ContentCreated(string guid, ContentUpdate upd)
        {
            Record r;
            if (_records.TryGetValue(guid, out r))
            {
                r.ContentCreated(upd);
                // The entry is removed even when a null update kept the handlers from running.
                _records.Remove(guid);
            }
        }

        private struct Record
        {
            public event RemoteContentCreated OnCreated;

            public void ContentCreated(ContentUpdate upd)
            {
                if (upd == null) { return; }
                OnCreated?.Invoke(upd);
            }
        }
    }
}
