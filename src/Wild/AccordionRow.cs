/*
 * Converts one accordion row, made of an index, a name and a value string, to and from JSON and a
 * keyed binary record. AccordionGroupSerializer nests these records inside its own output.
 */
using System;
using Port;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Serializer class for the AccordionRow.
    /// </summary>
    public class AccordionRowSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type() for the row class.
        /// </summary>
        public const string ClassType = "Ars";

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
            // Errors while parsing or reading fields are caught and dropped, keeping whatever
            // fields were already set.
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
            node["groupIndex"].AsInt = groupIndex;
            // Null or empty strings are not written to JSON, so a row with neither a name nor a
            // value produces only groupIndex.
            if (!String.IsNullOrEmpty(name))
            {
                node["name"] = name;
            }
            if (!String.IsNullOrEmpty(value))
            {
                node["value"] = value;
            }
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                groupIndex = node["groupIndex"].AsInt;
                name = node["name"].Value;
                value = node["value"].Value;
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            // The trailing end key lets an enclosing group know where this row's record ends.
            SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            // Keys 0x1 to 0x3 belong to this record alone and may reuse numbers the group uses,
            // because the group hands the stream to this class until the row's end key.
            bs.WriteKey(0x1);
            bs.Write(groupIndex);
            bs.WriteKey(0x2);
            bs.Write(name);
            bs.WriteKey(0x3);
            bs.Write(value);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            // Keys other than 0x1 to 0x3 are ignored without reading a value.
            switch (key)
            {
                case 0x1:
                    groupIndex = bs.ReadInt();
                    break;
                case 0x2:
                    name = bs.ReadString();
                    break;
                case 0x3:
                    value = bs.ReadString();
                    break;
            }
        }
        public int groupIndex;
        public string name;
        public string value;
    }
}
