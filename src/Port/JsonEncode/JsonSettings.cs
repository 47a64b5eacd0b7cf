/*
 * Provides one lazily built JsonSerializer and one JsonSerializerSettings per thread, both set to
 * skip JSON members with no matching property and to leave out null and default-valued members.
 * Callers on the same thread share the instance, so changing its settings affects later calls on
 * that thread.
 */
using Newtonsoft.Json;

namespace Port.JsonEncode
{
    internal static class JsonSettings
    {
        /// <summary>
        /// ThreadStatic gives each thread its own field, starting null, so the first call on each
        /// thread builds a new instance and no locking is needed.
        /// </summary>
        [System.ThreadStatic]
        private static JsonSerializer _Empty;

        [System.ThreadStatic]
        private static JsonSerializerSettings _EmptySettings;

        internal static JsonSerializer Empty()
        {
            // DefaultValueHandling.Ignore omits members equal to their type's default, so an int
            // of 0 or a false bool is not written.
            if ( _Empty == null )
                _Empty = new JsonSerializer()
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                };
            return _Empty;
        }

        internal static JsonSerializerSettings EmptySettings()
        {
            if ( _EmptySettings == null )
                _EmptySettings = new JsonSerializerSettings()
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore,
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                };
            return _EmptySettings;
        }
    }
}
