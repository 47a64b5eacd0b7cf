/*
 * Reads remote file records from JSON; ListFromJson takes the "assets" array and maps each element
 * through FromJson.
 */
using System.Collections.Generic;
using SimpleJSON;

namespace Port
{
    internal static class RemoteFileInfoIo
    {
        /// <summary>
        /// Empty input gives null here, while ListFromJson returns an empty list for null or for a
        /// missing or non-array "assets", so callers see different results for the two cases.
        /// </summary>
        public static List<RemoteFileInfo> ListFromString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            return ListFromJson(JSON.Parse(s));
        }

        public static List<RemoteFileInfo> ListFromJson(JSONNode n)
        {
            List<RemoteFileInfo> list = new List<RemoteFileInfo>();
            if (n == null)
                return list;

            JSONNode assets = n["assets"];

            JSONArray arr = assets == null ? null : assets.AsArray;
            if (arr != null)
            {
                foreach (JSONNode node in arr)
                {
                    // Elements are added even when they carry none of the known keys, becoming
                    // empty RemoteFileInfo objects.
                    list.Add(FromJson(node));
                }
            }

            return list;
        }

        public static RemoteFileInfo FromJson(JSONNode n)
        {
            RemoteFileInfo ftp = new RemoteFileInfo();

            if (n == null)
                return ftp;

            JSONNode value;
            if ((value = n["whash"]) != null)
                ftp.hash = value;
            if ((value = n["wid"]) != null)
                ftp.id = value;
            if ((value = n["wct"]) != null)
                ftp.contenttype = value;
            if ((value = n["wsize"]) != null)
                ftp.size = value.AsInt;

            // after db change to contenttype
            if ((value = n["id"]) != null)
                ftp.id = value;
            // The unprefixed keys are read after the w-prefixed ones, so they win when both are
            // present: {"wid":"a","id":"b"} gives id "b".
            if ((value = n["contenttype"]) != null)
                ftp.contenttype = value;
            if ((value = n["size"]) != null)
                ftp.size = value.AsInt;

            return ftp;
        }
    }
}
