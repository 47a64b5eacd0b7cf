/*
 * Maps content ids to Content objects for lookup. Add keeps the first content registered for an
 * id, and Find returns null for a null, empty or unknown id. ForceClear empties the map; Clear
 * leaves it unchanged.
 */
using System.Collections.Generic;
using Port.Lifecycle;
using Port.Msg;
using Port.Parse;

namespace Port.ContentPrivate
{
    internal class ContentRegistry
    {
        private readonly Dictionary<string, Record> records = new Dictionary<string, Record>();

        public void Add(Content c)
        {
            if (c == null) { return; }
            if (string.IsNullOrEmpty(c.id)) { return; }
            Record r;
            // The first content for an id wins. Call Remove first to replace it.
            if (records.TryGetValue(c.id, out r)) { return; }
            records[c.id] = new Record(c);
        }

        public void Remove(string contentid)
        {
            records.Remove(contentid);
        }

        public void Clear()
        {
        }

        public void ForceClear()
        {
            records.Clear();
        }

        public Content Find(string id)
        {
            if (string.IsNullOrEmpty(id)) { return null; }
            Record r;
            if (records.TryGetValue(id, out r))
            {
                return r.content;
            }
            return null;
        }

        /// <summary>
        /// A plain wrapper, stored by value, around the registered content.
        /// </summary>
        private struct Record
        {
            public Content content;

            public Record(Content c)
            {
                this.content = c;
            }
        }
    }
}
