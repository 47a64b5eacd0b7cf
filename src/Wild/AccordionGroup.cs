/*
 * Converts an accordion group's settings and its list of rows to and from two forms: a JSON object
 * and a keyed binary stream. Each public entry point hands field handling to a protected virtual
 * hook, so a subclass can extend either form by overriding the hook and calling the base. Rows are
 * nested AccordionRowSerializer objects. The group writes and rebuilds each row by calling that
 * row's own methods in list order.
 */
using System;
using System.Collections.Generic;
using Port;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Serializer class for the AccordionGroup.
    /// </summary>
    public class AccordionGroupSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type(). Other serializers store such tags beside nested objects so that
        /// Api.CreateSerializer can rebuild the right class.
        /// </summary>
        public const string ClassType = "Arg";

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
            // Any parse or field error is caught and dropped, so bad input leaves the object
            // partly updated instead of throwing.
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
            // Booleans are stored as 1 or 0 in JSON, and the reader treats any value above 0 as
            // true.
            node["buttonHighlight"].AsInt = (buttonHighlight ? 1 : 0);
            node["groupIndex"].AsInt = groupIndex;
            node["headerHighlight"].AsInt = (headerHighlight ? 1 : 0);
            // A null or empty name is left out of the JSON object entirely.
            if (!String.IsNullOrEmpty(name))
            {
                node["name"] = name;
            }
            SimpleJSON.JSONNode rowsNode = new SimpleJSON.JSONArray();
            // Each row becomes its own JSON object inside the array, in list order.
            foreach (AccordionRowSerializer item in rows)
            {
                rowsNode.Add("", item.SerializeToJson());
            }
            node["rows"] = rowsNode;
            node["rowsVisible"].AsInt = (rowsVisible ? 1 : 0);
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                buttonHighlight = node["buttonHighlight"].AsInt > 0;
                groupIndex = node["groupIndex"].AsInt;
                headerHighlight = node["headerHighlight"].AsInt > 0;
                name = node["name"].Value;
                // Parsed rows are appended to the current list rather than replacing it; the list
                // is only recreated when it is null.
                if (rows == null) { rows = new List<AccordionRowSerializer>(); }
                SimpleJSON.JSONNode rowsNode = node["rows"];
                for (int i = 0; i < rowsNode.Count; i++)
                {
                    AccordionRowSerializer item = new AccordionRowSerializer();
                    item.DeserializeFromJson(rowsNode[i]);
                    rows.Add(item);
                }
                rowsVisible = node["rowsVisible"].AsInt > 0;
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            // One end key follows the field data and marks where DeserializeFromBytes stops.
            // Nested rows write their own end keys, so the stream can hold several terminated
            // records one after another.
            SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            // Each field is a one-byte key followed by its value, and keys 0x1 to 0x6 must match
            // the cases in DeserializeDataFromBytes.
            bs.WriteKey(0x1);
            bs.Write(buttonHighlight);
            bs.WriteKey(0x2);
            bs.Write(groupIndex);
            bs.WriteKey(0x3);
            bs.Write(headerHighlight);
            bs.WriteKey(0x4);
            bs.Write(name);
            bs.WriteKey(0x5);
            // The row count comes first so the reader knows how many row records follow. For
            // example, two rows give key 0x5, the int 2, each row's fields and end key, and then
            // key 0x6.
            bs.Write(rows.Count);
            foreach (AccordionRowSerializer item in rows)
            {
                item.SerializeToBytes(bs);
            }
            bs.WriteKey(0x6);
            bs.Write(rowsVisible);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            // Reads key and value pairs until the end key, so this loop does not depend on field
            // order in the stream.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            // A key with no case here reads no value, so the next byte is taken as a key; writer
            // and reader must agree on every key.
            switch (key)
            {
                case 0x1:
                    buttonHighlight = bs.ReadBool();
                    break;
                case 0x2:
                    groupIndex = bs.ReadInt();
                    break;
                case 0x3:
                    headerHighlight = bs.ReadBool();
                    break;
                case 0x4:
                    name = bs.ReadString();
                    break;
                case 0x5:
                    int count;
                    count = bs.ReadInt();
                    // Each row reads up to its own end key, which leaves the stream at the group's
                    // next key. The rows are appended to the current list.
                    for (int i = 0; i < count; ++i)
                    {
                        AccordionRowSerializer item = new AccordionRowSerializer();
                        item.DeserializeFromBytes(bs);
                        rows.Add(item);
                    }
                    break;
                case 0x6:
                    rowsVisible = bs.ReadBool();
                    break;
            }
        }
        public bool buttonHighlight;
        public int groupIndex;
        public bool headerHighlight;
        public string name;
        /// <summary>
        /// Starts as an empty list, so serializing a fresh instance writes zero rows.
        /// </summary>
        public List<AccordionRowSerializer> rows = new List<AccordionRowSerializer>();
        public bool rowsVisible;
    }
}
