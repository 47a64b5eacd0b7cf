/*
 * Keeps callbacks waiting on content ids and fires them from OnContentCreated. AddListener
 * combines several callbacks for one id into a single delegate, and RemoveListener detaches one of
 * them. OnContentCreated looks up every waiting id through the Api. Ids whose content is found and
 * reports IsFaulted have their callbacks run once with Error.ok, and are then dropped.
 */
using System;
using System.Collections.Generic;
using Port.Lifecycle;
using Port.Msg;
using Port.Parse;

namespace Port.ContentPrivate
{
    internal class Query
    {
        private class Record
        {
            public ContentQueryFinished finished;
        }

        private readonly Dictionary<string, Record> records = new Dictionary<string, Record>();

        private bool handlingContentCreated = false;

        /// <summary>
        /// A null callback is ignored. The first listener for an id creates its record.
        /// </summary>
        public void AddListener(string contentid, ContentQueryFinished fn)
        {
            if (fn == null) { return; }
            Record r;
            if (records.TryGetValue(contentid, out r))
            {
                r.finished += fn;
                return;
            }
            r = new Record();
            r.finished += fn;
            records[contentid] = r;
        }

        public void RemoveListener(string contentid, ContentQueryFinished fn)
        {
            if (fn == null) { return; }
            Record r;
            if (records.TryGetValue(contentid, out r))
            {
                r.finished -= fn;
            }
        }

        public void OnContentCreated(Api api, string __contentid)
        {
            try
            {
                // If a callback causes OnContentCreated to run again while this loop is running,
                // the nested call returns at once. This keeps records from changing during
                // enumeration.
                if (handlingContentCreated) { return; }
                handlingContentCreated = true;
                List<string> removeList = null;
                foreach (var kv in records)
                {
                    Content c = api.FindContent(kv.Key);
                    if (c != null)
                    {
                        if (c.IsFaulted())
                        {
                            QueryContentResponse resp = new QueryContentResponse(kv.Key, c, Error.ok);
                            kv.Value.finished?.Invoke(resp);
                            // The delegate is cleared and the id is removed after the loop, so
                            // each callback runs at most once.
                            kv.Value.finished = null;
                            if (removeList == null) { removeList = new List<string>(); }
                            removeList.Add(kv.Key);
                        }
                    }
                }
                if (removeList != null)
                {
                    foreach (string id in removeList)
                    {
                        records.Remove(id);
                    }
                }
            }
            catch (Exception) { }
            // The flag is reset after the catch, so an exception does not leave later calls stuck.
            // When an exception is swallowed, no ids are removed in that pass.
            handlingContentCreated = false;
        }
    }
}
