/*
 * Holds a single string, vcid, and converts it to and from both a JSON object and a keyed byte
 * stream. Flatten and SerializeToJson build a new object and let SerializeDataToJson fill it,
 * while Unflatten parses text and hands the node to DeserializeFromJson. In binary form
 * SerializeToBytes writes each field as a key byte followed by its value and closes with the end
 * key. DeserializeFromBytes reads keys until that end key and passes each one to
 * DeserializeDataFromBytes.
 */
using System;
using Port;
using SimpleJSON;
using UnityEngine;


namespace Wild
{
    public class DynamicVCSerializer : ISerializer, IBinarySerializer
    {
        public string vcid;
        public const string ClassType = "Dyn";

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
            // An empty or null vcid is left out of the JSON entirely.
            if (!string.IsNullOrEmpty(vcid)) node["vcid"] = vcid;
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                vcid = node["vcid"].Value;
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
            bs.Write(vcid);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            // Each key is read before its value, so the case that handles a key must consume
            // exactly the value written after it.
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey) DeserializeDataFromBytes(key, bs);
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 1:
                    vcid = bs.ReadString();
                    break;
            }
        }
    }
}
