/*
 * Wraps a single string value. In JSON it is an object with a "value" member, and in bytes it is
 * key 1 followed by the string, then an end key. Flatten and Unflatten go through the JSON form,
 * and Unflatten ignores parse errors.
 */
#pragma warning disable 1591

using SimpleJSON;
using System;
using Port;

namespace Wild
{
    public class StringSerializer : ISerializer, IBinarySerializer
    {
        public const string ClassType = "S";
        public string value;

        public virtual string Type()
        {
            return StringSerializer.ClassType;
        }

        public string Flatten(IKeyFilter filter = null)
        {
            return (SerializeToJson(filter)).ToString();
        }

        public void Unflatten(string data)
        {
            try
            {
                DeserializeFromJson(JSON.Parse(data));
            }
            catch (Exception e)
            {
            }
        }

        public JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            JSONNode node = JSON.Parse("{}");

            this.SerializeDataToJson(node);

            return node;
        }

        protected virtual void SerializeDataToJson(JSONNode node)
        {
            // Null and empty are both left out of the JSON, so the two cannot be told apart after
            // a JSON round trip.
            if (!string.IsNullOrEmpty(this.value))
            {
                node["value"] = this.value;
            }
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                this.value = node["value"].Value;
            }
            catch (Exception e)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            this.SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            // The byte form always writes key 1, even when the value is null or empty.
            bs.WriteKey(1);
            bs.Write(this.value);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key = 0;
            // The loop runs until the end key, so a record that holds only the end key leaves
            // value unchanged.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                this.DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 1:
                {
                    this.value = bs.ReadString();
                    break;
                }
            }
        }
    }
}
