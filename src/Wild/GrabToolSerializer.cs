/*
 * Carries two lists of string ids and an integer state, and converts them to and from JSON and a
 * keyed byte stream. In JSON each list becomes an array of strings. In binary each list is written
 * as its count followed by that many strings, under keys 1 and 2, with state under key 3. The
 * public methods call the protected virtual hooks, and the binary reader hands each key to
 * DeserializeDataFromBytes until it meets the end key.
 */
using System;
using System.Collections.Generic;
using Port;
using SimpleJSON;

namespace Wild
{
    public class GrabToolSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Both lists start empty, so a new instance can be serialized without a null check.
        /// </summary>
        public List<string> focusIds = new List<string>();
        public List<string> grabbingIds = new List<string>();
        public int state;
        public const string ClassType = "Gr";

        public virtual string Type()
        {
            return ClassType;
        }

        public string Flatten(IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        public void Unflatten(string data)
        {
            try
            {
                JSONNode node = JSON.Parse(data);
                DeserializeFromJson(node);
            }
            catch (Exception)
            {
            }
        }

        public JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            JSONNode node = JSON.Parse("{}");
            SerializeDataToJson(node);

            return node;
        }

        protected virtual void SerializeDataToJson(JSONNode node)
        {
            JSONNode jsonarray = new JSONArray();
            // Each id is added with an empty key, which makes it a plain array element.
            foreach (string item in focusIds) jsonarray.Add("", new JSONData(item));
            node["focusIds"] = jsonarray;

            JSONNode jsonarray2 = new JSONArray();
            foreach (string item in grabbingIds) jsonarray2.Add("", new JSONData(item));
            node["grabbingIds"] = jsonarray2;
            node["state"].AsInt = state;
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                // A null list is replaced before reading, so the adds below have a list to go
                // into.
                if (focusIds == null) focusIds = new List<string>();
                JSONNode jsonarray = node["focusIds"];
                for (int i = 0; i < jsonarray.Count; i++) focusIds.Add(jsonarray[i].Value);

                if (grabbingIds == null) grabbingIds = new List<string>();
                JSONNode jsonarray2 = node["grabbingIds"];
                for (int i = 0; i < jsonarray2.Count; i++) grabbingIds.Add(jsonarray2[i].Value);

                state = node["state"].AsInt;
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey((byte) 1);
            // The count goes before the items so the reader knows how many strings follow. For
            // focusIds of "a" and "b", the stream holds key 1, then 2, then "a", then "b".
            bs.Write(focusIds.Count);
            foreach (string item in focusIds) bs.Write(item);

            bs.WriteKey((byte) 2);
            bs.Write(grabbingIds.Count);
            foreach (string item in grabbingIds) bs.Write(item);

            bs.WriteKey((byte) 3);
            bs.Write(state);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey) DeserializeDataFromBytes(key, bs);
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 1:
                    // Reads the count written under key 1, then exactly that many strings.
                    int num = bs.ReadInt();
                    for (int i = 0; i < num; i++) focusIds.Add(bs.ReadString());

                    break;
                case 2:
                    int num2 = bs.ReadInt();
                    for (int j = 0; j < num2; j++) grabbingIds.Add(bs.ReadString());

                    break;
                case 3:
                    state = bs.ReadInt();
                    break;
            }
        }
    }
}
