/*
 * Converts JSON objects into Document trees. Each value entry becomes a string field, and each
 * nested object becomes a child Document, read by recursion.
 */
using SimpleJSON;
using System.Collections.Generic;

namespace Port
{
    internal static class DocumentIo
    {
        internal static List<Document> ReadDocuments(JSONNode n)
        {
            // A null input or a non-array gives null, and array elements that are not objects are
            // dropped.
            if (n == null)
                return null;

            JSONArray arr = n.AsArray;
            if (arr == null)
                return null;

            List<Document> list = new List<Document>();
            foreach (JSONNode child in arr)
            {
                Document doc = ReadDocument(child);
                if (doc != null)
                    list.Add(doc);
            }
            return list;
        }

        internal static Document ReadDocument(JSONNode n)
        {
            if (n == null)
                return null;

            JSONClass obj = n.AsObject;
            if (obj == null)
                return null;

            Document doc = new Document();
            foreach (KeyValuePair<string, JSONNode> n2 in obj)
            {
                // Value-tagged entries are stored through their string Value. Entries that are
                // neither value-tagged nor objects, such as arrays, are skipped.
                if (n2.Value.Tag == JSONBinaryTag.Value)
                {
                    doc.Set<string>(n2.Key, n2.Value.Value);
                }
                else
                {
                    JSONClass obj2 = n2.Value.AsObject;
                    if (obj2 != null)
                    {
                        Document subdoc = ReadDocument(obj2);
                        if (subdoc != null)
                            doc.Set(n2.Key, subdoc);
                    }
                }
            }
            return doc;
        }
    }
}
