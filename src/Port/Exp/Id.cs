/*
 * Static helpers read an id string of the form type.integration-rest, where the type is the text
 * before the first dot and the integration is the text between that dot and the next dash after
 * it. Id wraps a raw string and exposes its type through ExtractType.
 */
namespace Port.Exp
{
    public struct Id
    {

        private readonly string _raw;   

        public string type
        {
            get
            {
                return ExtractType(_raw);
            }
        }

        public static string ExtractType(string id)
        {
            int dot = id.IndexOf(".");
            // A dot at index 0 also gives null, so an id must have a non-empty type.
            if (dot < 1)
                return null;
            return id.Substring(0, dot);
        }

        public static bool HasIntegration(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            // Any dash after index 0 counts here, even one before the dot, so "a-b.c" returns true
            // while ExtractIntegration returns null.
            return id.IndexOf("-") > 0;
        }

        public static string ExtractIntegration(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            int dot = id.IndexOf(".");
            if (dot < 1)
                return null;
            int pos2 = id.IndexOf("-", dot+1);
            if (pos2 <= dot)
                return null;
            // For "img.box-42", dot is 3 and pos2 is 7, so this takes 3 characters from index 4
            // and returns "box".
            return id.Substring(dot + 1, pos2-dot-1);
        }


        public static string ReplaceType(string id, string newType)
        {
            int dot = id.IndexOf(".");
            if (dot < 1)
                return null;
            return newType + "." + id.Substring(dot + 1);
        }

        public Id(string raw)
        {
            this._raw = raw;
        }

    }
}
