/*
 * Hands out a reusable, cleared ContentUpdate for each IdType key, with one cache per thread
 * through ThreadStatic. The returned object is shared. The next request for the same key on the
 * same thread clears and returns the same instance, so a caller must finish with it before asking
 * again.
 */
using System;
using System.Collections.Generic;

namespace Port.ContentPrivate
{
    internal sealed class UpdateCache
    {
        [ThreadStatic]
        private static UpdateCache cachedInstance;

        private readonly Dictionary<string, ContentUpdate> cache = new Dictionary<string, ContentUpdate>();

        internal static ContentUpdate GetUpdate(Content c)
        {
            // Each thread sees its own field, which starts null, so the cache is created on first
            // use in each thread.
            if (cachedInstance == null) { cachedInstance = new UpdateCache(); }
            return cachedInstance.DoGetUpdate(c);
        }

        public ContentUpdate DoGetUpdate(Content c)
        {
            if (c == null) { return null; }
            string key = c.IdType();
            ContentUpdate upd;
            if (cache.TryGetValue(key, out upd))
            {
                upd.Clear();
                return upd;
            }
            upd = c.content.CloneEmpty();
            // A null from CloneEmpty is not cached, so the next call tries again.
            if (upd == null) { return null; }
            cache[key] = upd;
            return upd;
        }
    }
}
