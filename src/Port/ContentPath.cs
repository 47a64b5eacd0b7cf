/*
 * Splits a raw string at its first underscore into an id and an att part, for example "abc_d_e"
 * into "abc" and "d_e".
 */
namespace Port
{
    public struct ContentPath
    {
        public string id { get; private set; }
        public string att { get; private set; }

        public static ContentPath FromRaw(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return new ContentPath(null, null);

            int index = raw.IndexOf("_");
            // With no underscore, or one at position 0, the whole string becomes the id and att is
            // null.
            if (index < 1)
                return new ContentPath(raw, null);

            return new ContentPath(raw.Substring(0, index), raw.Substring(index + 1));
        }

        public ContentPath(string _id, string _att)
        {
            id = _id;
            att = _att;
        }
    }
}
