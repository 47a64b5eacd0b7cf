/*
 * Tracks announced content updates by id and, after a short wait, asks the server for any that
 * have not shown up locally. AddUpdate stores a clone of the first update seen for an id. Update
 * is called repeatedly, and while records exist it does work only on every 61st call. On those
 * calls it drops expired records and lets the rest advance through Watching, then Getting, then
 * Expired. A record is dropped 20 seconds after it was created or renewed, or on the first pass
 * after it reaches Expired, whichever comes first.
 */
using System;
using System.Collections.Generic;

namespace Port.ContentPrivate
{
    internal sealed class ChangesCache
    {
        /// <summary>
        /// One instance is reused for every record on every pass. The field first is never reset,
        /// so Report runs only for the first query this cache ever starts.
        /// </summary>
        internal sealed class Args
        {
            public System.DateTime now;
            public Api api;
            public bool first = true;
        }

        /// <summary>
        /// Seconds after creation before a Watching record queries for its content.
        /// </summary>
        const double GetDuration = 5.0;
        /// <summary>
        /// Seconds after creation or renewal before a record is removed, whatever its stage.
        /// </summary>
        const double ExpireDuration = 20.0;
        /// <summary>
        /// Counts calls to Update. Example: calls that see the values 0 through 59 return early,
        /// the call that sees 60 does the work and resets the count, so work runs on every 61st
        /// call.
        /// </summary>
        int throttle = 0;
        const int throttleFrames = 60;
        readonly Args args;

        readonly Dictionary<string, Record> records = new Dictionary<string, Record>();
        /// <summary>
        /// Keys to remove are collected here during the foreach and removed afterwards, because a
        /// Dictionary cannot change while it is being enumerated.
        /// </summary>
        readonly List<string> cull = new List<string>(32);

        internal ChangesCache(Api api)
        {
            this.args = new Args() { api = api };
        }

        public void AddUpdate(ContentUpdate upd)
        {
            if (upd == null) { return; }
            // The id is the dictionary key, so updates without one cannot be tracked.
            if (string.IsNullOrEmpty(upd.id)) { return; }

            Record r;
            // Only the first update for an id creates a record. Later updates with the same id
            // leave the existing record as it is.
            if (!records.TryGetValue(upd.id, out r))
            {
                r = new Record(upd);
                records[upd.id] = r;
            }
        }

        public void Update()
        {
            if (records.Count < 1) { return; }
            if (throttle++ < throttleFrames) { return; }
            throttle = 0;

            // One timestamp serves the whole pass, so every record is judged against the same
            // instant.
            args.now = System.DateTime.Now;

            cull.Clear();
            foreach (var kv in records)
            {
                if (kv.Value.IsExpired(args.now))
                {
                    cull.Add(kv.Key);
                }
                else
                {
                    kv.Value.Update(args);
                }
            }
            foreach (string c in cull)
            {
                records.Remove(c);
            }
            cull.Clear();
        }

        class Record
        {
            public System.DateTime expire;
            private Stages stage;
            private System.DateTime get; // query for about this long

            private ContentUpdate upd;

            public Record(ContentUpdate src)
            {
                this.upd = src.Clone();
                this.get = System.DateTime.Now.AddSeconds(GetDuration);
                this.expire = System.DateTime.Now.AddSeconds(ExpireDuration);
            }

            public bool IsExpired(System.DateTime now)
            {
                // A record whose query has finished, or whose content was already present, counts
                // as expired at once, so the next working pass removes it.
                if (stage == Stages.Expired) { return true; }
                return DateTime.Compare(now, expire) >= 0;
            }

            public void Merge(ContentUpdate src)
            {
                // Merge is called on the incoming update with the stored one as its argument. The
                // expiry is then pushed 20 seconds past the current time.
                src.Merge(upd);
                Renew();
            }

            public void Update(Args args)
            {
                // Only Watching records act. Getting records wait for the query callback, and
                // Expired records wait to be culled.
                if (stage == Stages.Watching)
                {
                    if (DateTime.Compare(args.now, get) >= 0)
                    {
                        Get(args);
                    }
                }
            }

            private void Get(Args args)
            {
                // If we already have this content, then we've missed a spot.
                if (args.api._contentLogic.FindContent(upd.id) != null)
                {
                    stage = Stages.Expired;
                    return;
                }

                // The stage is set before the query is sent, so later passes do not query the same
                // id again while the answer is pending.
                stage = Stages.Getting;

                // The callback marks the record Expired whatever the response holds, so it is
                // removed on the next working pass.
                args.api.QueryContent(upd.id, (QueryContentResponse finished) => { QueryFinished(finished); });
                if (args.first)
                {
                    args.first = false;
                    Report(args);
                }
            }

            private void QueryFinished(QueryContentResponse resp)
            {
                this.stage = Stages.Expired;
            }

            private void Renew()
            {
                this.expire = System.DateTime.Now.AddSeconds(ExpireDuration);
            }

            private void Report(Args args)
            {
            }

            internal enum Stages
            {
                Watching,
                Getting,
                Expired,
            }
        }
    }
}
