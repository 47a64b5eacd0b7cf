/*
 * Wraps a single boolean, state, so it can be saved as JSON or as a keyed binary record in the
 * same way as the other serializers.
 */
using SimpleJSON;
using System;
using UnityEngine;
using Port;

namespace Wild
{
    public class BoolSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type().
        /// </summary>
        public const string ClassType = "B";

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
            // Malformed data is dropped and leaves state as it was.
            try
            {
                DeserializeFromJson(SimpleJSON.JSON.Parse(data));
            }
            catch (Exception)
            {
            }
        }

        public SimpleJSON.JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            SimpleJSON.JSONNode node = SimpleJSON.JSONNode.Parse("{}");
            SerializeDataToJson(node);
            return node;
        }

        protected virtual void SerializeDataToJson(SimpleJSON.JSONNode node)
        {
            // Stored as 1 or 0.
            node["state"].AsInt = (state ? 1 : 0);
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                // Any value above 0 counts as true, and a missing key reads as 0, which means
                // false.
                state = node["state"].AsInt > 0;
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            // The end key closes the record for DeserializeFromBytes.
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey(0x1);
            bs.Write(state);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            // Reads key and value pairs until the end key.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            // Only key 0x1 is known; any other key reads no value.
            if (key == 0x1) {
                state = bs.ReadBool();
            }
        }

        public bool state;
    }
}
