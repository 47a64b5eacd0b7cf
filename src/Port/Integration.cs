/*
 * Keeps one integration record per key, currently holding an access token, with updates guarded by
 * a lock.
 */
using System.Collections.Generic;

namespace Port
{
    public class Integration
    {
        public string AccessToken { get; internal set; }

        internal Integration()
        {
        }

        internal Integration(Integration that)
        {
            AccessToken = that.AccessToken;
        }
    }

    public class Integrations
    {
        private object Locker = new object();
        private readonly Dictionary<string, Integration> Values = new Dictionary<string, Integration>();

        /// <summary>
        /// Ignores empty keys and null sources. An existing entry only takes a non-null token, so a
        /// null token never erases a stored one. A new key stores a copy, so later changes to src
        /// don't reach it.
        /// </summary>
        public void Update(string key, Integration src)
        {
            if (string.IsNullOrEmpty(key) || src == null)
            {
                return;
            }

            lock (Locker)
            {
                Integration existing;
                if (Values.TryGetValue(key, out existing))
                {
                    if (src.AccessToken != null)
                    {
                        existing.AccessToken = src.AccessToken;
                    }
                }
                else
                {
                    Values[key] = new Integration(src);
                }
            }
        }
    }
}
