/* StringBuilderCache is a low-overhead way to acquire a temporary
 * StringBuilder instance to perform string concatenation.
 * It reuses one StringBuilder per thread, but
 * has logic to avoid pooling very large builders.
 */
using System.Text;

namespace Port.Parse
{
    public static class StringBuilderCache 
    {
        [System.ThreadStatic]
        static StringBuilder CachedInstance;

        /// <summary>
        /// Builders above 360 characters are never kept, which bounds what each thread holds on to.
        /// </summary>
        private const int MAX_BUILDER_SIZE = 360;
        
        /// <summary>
        /// The cached builder is taken out of the cache while in use. A nested Acquire on the same
        /// thread therefore gets a new builder instead of sharing this one.
        /// </summary>
        public static StringBuilder Acquire(int capacity = 16) 
        {
            if (capacity <= MAX_BUILDER_SIZE) 
            {
                StringBuilder cache = CachedInstance;
                if (cache != null && capacity <= cache.Capacity) 
                {
                    CachedInstance = null;
                    cache.Clear();
                    return cache;
                }
            }
            return new StringBuilder(capacity);
        }
        
        /// <summary>
        /// This replaces any builder already cached. The caller must not touch sb after releasing
        /// it.
        /// </summary>
        public static void Release(StringBuilder sb) 
        {
            if (sb.Capacity <= MAX_BUILDER_SIZE) 
            {
                CachedInstance = sb;
            }
        }
        
        public static string GetStringAndRelease(this StringBuilder sb) 
        {
            string result = sb.ToString();
            Release(sb);
            return result;
        }
    }
}
