/*
 * Reads a JSON array of license objects into License instances. It always returns a list, empty on
 * null or non-array input, rather than null.
 */
using SimpleJSON;
using System.Collections.Generic;

namespace Port
{
    internal static class LicenseIo
    {
        public static List<License> ReadLicenses(JSONNode n)
        {
            List<License> list = new List<License>();
            {
                if (n == null)
                    return list;

                JSONArray arr = n.AsArray;
                if (arr == null)
                    return list;

                foreach (JSONNode type in arr)
                {
                    License license = ReadLicense(type);
                    if (license != null)
                        list.Add(license);
                }
            }
            return list;
        }

        /// <summary>
        /// Only JSON objects become licenses; other elements yield null and are dropped. expired
        /// starts false and is changed only by an "expired" key, and keys other than wid, tools and
        /// expired are ignored. A license without "wid" is still returned.
        /// </summary>
        private static License ReadLicense(JSONNode n)
        {
            JSONClass obj = n as JSONClass;
            if (obj == null)
                return null;

            License license = new License();
            license.expired = false;

            foreach (KeyValuePair<string, JSONNode> value2 in obj)
            {
                switch (value2.Key)
                {
                    case "wid":
                        license.id = (string)value2.Value;
                        break;
                    case "tools":
                        ReadToolsTo(value2.Value, license._tools);
                        break;
                    case "expired":
                        {
                            bool ex = value2.Value.AsBool;
                            license.expired = ex;
                        }
                        break;
                }
            }
            return license;
        }

        /// <summary>
        /// Appends to the list it is given instead of replacing it. Only plain value elements
        /// count: nested arrays or objects inside "tools" are skipped, and a non-array leaves the
        /// list unchanged.
        /// </summary>
        private static void ReadToolsTo(JSONNode n, List<string> tools)
        {
            JSONArray arr = n.AsArray;
            if (arr == null) return;
            foreach (JSONNode n2 in arr)
            {
                JSONData data = n2 as JSONData;
                if (data != null)
                    tools.Add(data.Value);
            }
        }
    }
}
