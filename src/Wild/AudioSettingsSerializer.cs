/*
 * Converts audio settings to and from JSON and a keyed binary stream: an integer indev, a list of
 * indevs strings and an inmute flag. The public methods wrap protected virtual hooks that
 * subclasses can override.
 */
using System;
using System.Collections.Generic;
using Port;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Serializer class for AudioSettings.
    /// </summary>
    public class AudioSettingsSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type() for audio settings.
        /// </summary>
        public const string ClassType = "AUS";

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
            // Bad JSON is dropped, leaving any fields set so far as they are.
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
            node["indev"].AsInt = indev;
            // Each string becomes a JSON string value in an array, kept in list order.
            SimpleJSON.JSONNode indevsNode = new SimpleJSON.JSONArray();
            foreach (string item in indevs)
            {
                indevsNode.Add("", new SimpleJSON.JSONData(item));
            }
            node["indevs"] = indevsNode;
            // The flag is stored as 1 or 0.
            node["inmute"].AsInt = (inmute ? 1 : 0);
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                indev = node["indev"].AsInt;
                // Read strings are appended to the current list; a null list is first replaced
                // with an empty one.
                if (indevs == null) { indevs = new List<string>(); }
                SimpleJSON.JSONNode indevsNode = node["indevs"];
                for (int i = 0; i < indevsNode.Count; i++)
                {
                    indevs.Add(indevsNode[i].Value);
                }
                // Any value above 0 reads back as true.
                inmute = node["inmute"].AsInt > 0;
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
            bs.WriteKey(0x1);
            bs.Write(indev);
            bs.WriteKey(0x2);
            // The count goes first and the strings follow with no keys between them. For example,
            // two entries give key 0x2, the int 2, two strings, and then key 0x3.
            bs.Write(indevs.Count);
            foreach (string item in indevs)
            {
                bs.Write(item);
            }
            bs.WriteKey(0x3);
            bs.Write(inmute);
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
            // A key without a case reads no value.
            switch (key)
            {
                case 0x1:
                    indev = bs.ReadInt();
                    break;
                case 0x2:
                    int count;
                    count = bs.ReadInt();
                    // Exactly count strings are read, so the count must match the number written.
                    for (int i = 0; i < count; ++i)
                    {
                        indevs.Add(bs.ReadString());
                    }
                    break;
                case 0x3:
                    inmute = bs.ReadBool();
                    break;
            }
        }
        public int indev;
        /// <summary>
        /// Starts empty, so a fresh instance writes a count of 0.
        /// </summary>
        public List<string> indevs = new List<string>();
        public bool inmute;
    }
}
