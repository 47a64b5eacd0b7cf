/*
 * Parses a JSON array string into a string array, converting each element to its string value.
 * Empty input or JSON that isn't an array gives null.
 */
using System.Collections.Generic;
using SimpleJSON;

namespace Port
{
    internal static class PathIo
    {
        public static string[] ReadStr(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            JSONArray arr = JSON.Parse(s).AsArray;
            if (arr == null)
                return null;

            List<string> list = new List<string>();
            foreach (JSONNode n in arr)
            {
                string teamid = n;
                list.Add(teamid);
            }

            return list.ToArray();
        }
    }
}
