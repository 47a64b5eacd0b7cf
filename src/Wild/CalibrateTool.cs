/*
 * Saves and restores the calibrate tool's single active flag as JSON or as a keyed binary record.
 * The public methods delegate to protected virtual hooks that a subclass can override to add
 * fields.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Port;

namespace Wild
{
    /// <summary>
    /// Serializer class for CalibrateTool.
    /// </summary>
    public class CalibrateToolSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type().
        /// </summary>
        public const string ClassType = "Ca";

        // ISerializer interface ///////////////////////////////////////////////////////////////////////////////////////
        public virtual string Type()
        {
            return ClassType;
        }

        /// <summary>
        /// Generate the string representation of the serializer.
        /// </summary>
        /// <returns>The serializer's string representation.</returns>
        public string Flatten(IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        /// <summary>
        /// Reconstruct the serializer from its string form.
        /// </summary>
        /// <param name="data">This serializer's string form.</param>
        public void Unflatten(string data)
        {
            // Bad JSON is dropped without being reported, leaving the flag unchanged.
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
            // The flag is written as 1 or 0.
            node["active"].AsInt = (active ? 1 : 0);
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                // Values above 0 read as true; a missing key reads as 0 and so as false.
                active = node["active"].AsInt > 0;
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            // The end key marks where DeserializeFromBytes stops.
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey(0x1);
            // Key 0x1 must match the case in DeserializeDataFromBytes.
            bs.Write(active);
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
            // Keys other than 0x1 are ignored without reading a value.
            switch (key)
            {
                case 0x1:
                    active = bs.ReadBool();
                    break;
            }
        }
        public bool active;
    }
}
