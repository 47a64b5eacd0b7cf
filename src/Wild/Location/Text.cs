/*
 * Keeps one flat table of localized strings read from a JSON resource, and LocalizedString looks
 * entries up lazily. Initialize has to run before lookups return translations; until then At hands
 * back the id itself.
 */
using SimpleJSON;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild.Location
{
    public class LocalizedString
    {
        readonly string id;
        String val;

        public LocalizedString(string id)
        {
            this.id = id;
        }

        public string Value
        {
            get
            {
                // The lookup is retried only while the cached value is null or empty. A read made
                // before Initialize gets the id back, which is not empty, so the id stays cached
                // for good.
                if (String.IsNullOrEmpty(val))
                {
                    val = Text.At(id);
                }

                return val;
            }
        }

        public static implicit operator string(LocalizedString ls)
        {
            return ls.Value;
        }
    }

    public static class Text
    {
        private static readonly Dictionary<string, string> items = new Dictionary<string, string>();

        public static void Initialize()
        {
            TextAsset ta = Resources.Load("Location/en") as TextAsset;
            if (ta == null)
                Debug.Log("language asset is null");
            else
                LoadLanguage(ta.text);
        }

        // If not found, the id is returned, so the devs can see a missing key!
        public static string At(string id)
        {
            string val;
            if (items.TryGetValue(id, out val))
                return val;
            return id;
        }

        public static bool TryGetAt(string id, out string value)
        {
            return items.TryGetValue(id, out value);
        }

        static private void LoadLanguage(string jsontext)
        {
            try
            {
                var node = SimpleJSON.JSONNode.Parse(jsontext);
                var jclass = node as SimpleJSON.JSONClass;

                foreach (KeyValuePair<string, SimpleJSON.JSONNode> p in jclass)
                {
                    // Keys that start with // act as comments in the resource and are skipped. A
                    // duplicate key makes Add throw; the catch below logs it and stops the load,
                    // and the keys added so far are kept.
                    if (!String.IsNullOrEmpty(p.Key) && !p.Key.StartsWith("//"))
                        items.Add(p.Key, p.Value);
                }
            }
            catch (Exception e)
            {
                Debug.Log("Error reading language file: " + e.Message);
            }
        }
    }
}
