/*
 * Reads TypedDocument instances from JSON. ReadJson parses the text and, on any exception, logs
 * the input and message and returns null; Read returns null only for a null node.
 */
using SimpleJSON;

namespace Port
{
    internal static class TypedDocumentIo
    {
        public static TypedDocument ReadJson(string s)
        {
            try
            {
                return Read(JSON.Parse(s));
            }
            catch (System.Exception e)
            {
                Api.Logger.Log("Failed to read document: " + s + " err: " + e.Message);
            }
            return null;
        }

        public static TypedDocument Read(JSONNode n)
        {
            if (n == null)
                return null;

            TypedDocument doc = new TypedDocument();
            doc.DeserializeFromJson(n);

            return doc;
        }
    }
}
