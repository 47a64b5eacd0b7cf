/*
 * Converts a list of ColorSerializer entries to and from a JSON array and a keyed binary stream.
 * The list is the only field, so each form holds a single entry, the "colors" key or binary key
 * 0x1. The items inside that entry are serialized by ColorSerializer itself, in list order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Port;

namespace Wild
{
    /// <summary>
    /// Serializer class for AvatarColor.
    /// </summary>
    public class AvatarColorSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type() for this class.
        /// </summary>
        public const string ClassType = "Av";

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
            // Parse and field errors are caught and dropped.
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
            SimpleJSON.JSONNode colorsNode = new SimpleJSON.JSONArray();
            // Each color is embedded as its own JSON object in the array.
            foreach (ColorSerializer item in colors)
            {
                colorsNode.Add("", item.SerializeToJson());
            }
            node["colors"] = colorsNode;
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                // New entries are appended to the list, and an existing list is not cleared first.
                if (colors == null) { colors = new List<ColorSerializer>(); }
                SimpleJSON.JSONNode colorsNode = node["colors"];
                for (int i = 0; i < colorsNode.Count; i++)
                {
                    // Each item is rebuilt as a plain ColorSerializer, because no type tag is
                    // stored for it.
                    ColorSerializer item = new ColorSerializer();
                    item.DeserializeFromJson(colorsNode[i]);
                    colors.Add(item);
                }
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            // The end key closes this record, so a reader stops after the colors.
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey(0x1);
            // The count is written before the items. For example, three colors give key 0x1, the
            // int 3, and then three ColorSerializer records, each with its own end key.
            bs.Write(colors.Count);
            foreach (ColorSerializer item in colors)
            {
                item.SerializeToBytes(bs);
            }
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
            switch (key)
            {
                case 0x1:
                    int count;
                    count = bs.ReadInt();
                    for (int i = 0; i < count; ++i)
                    {
                        ColorSerializer item = new ColorSerializer();
                        // Each color reads up to its own end key, which leaves the stream at the
                        // next color or at this record's end key.
                        item.DeserializeFromBytes(bs);
                        colors.Add(item);
                    }
                    break;
            }
        }
        /// <summary>
        /// Starts empty, so serializing a fresh instance writes a count of 0.
        /// </summary>
        public List<ColorSerializer> colors = new List<ColorSerializer>();
    }
}
