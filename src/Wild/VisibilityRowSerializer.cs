/*
 * Converts one visibility row to and from JSON and a keyed binary stream: its flags, indices, id,
 * name and a list of VisibilityGroupSerializer children. Together with VisibilityGroupSerializer
 * it forms a recursive tree, because groups hold rows and rows hold groups. Each level serializes
 * its children by calling their own public methods. Booleans are stored as 0 or 1 in JSON and
 * through the serializer's bool methods in bytes. The public entry points delegate to protected
 * virtual Data methods, so a subclass can append fields.
 */
namespace Wild
{
    using SimpleJSON;
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using UnityEngine;

    public class VisibilityRowSerializer : Port.ISerializer, Port.IBinarySerializer
    {
        public bool buttonHighlight = false;
        public int groupIndex = 0;
        public bool hasRows = false;
        public bool headerHighlight = false;
        public int id = 0;
        public string name;
        public int rowIndex = 0;
        public List<VisibilityGroupSerializer> rows = new List<VisibilityGroupSerializer>();
        public bool rowsVisible = false;
        public bool visButtonHighlight = false;
        public bool visible = false;

        public const string ClassType = "Vrs";

        public virtual string Type(){ return ClassType; }

        public string Flatten(Port.IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }
        public void Unflatten(string data)
        {
            try {DeserializeFromJson(SimpleJSON.JSON.Parse(data));}
            catch(System.Exception ex)
            {
            }
        }
        public JSONNode SerializeToJson(Port.IKeyFilter filter = null)
        {
            JSONNode jsonData = SimpleJSON.JSONNode.Parse("{}");
            SerializeDataToJson(jsonData);
            return jsonData;
        }

        protected virtual void SerializeDataToJson(JSONNode node)
        {
            // JSON holds each flag as the integer 1 or 0 rather than a boolean literal;
            // DeserializeFromJson treats any value above 0 as true.
            node["buttonHighlight"].AsInt = buttonHighlight ? 1 : 0;
            node["groupIndex"].AsInt = groupIndex;
            node["hasRows"].AsInt = hasRows ? 1 : 0;
            node["headerHighlight"].AsInt = headerHighlight ? 1 : 0;
            node["id"].AsInt = id;
            // Null and empty names are both omitted, so the two read back the same way.
            if(!string.IsNullOrEmpty(name))
            {
                node["name"] = name;
            }
            node["rowIndex"].AsInt = rowIndex;
            // The child array is written between rowIndex and rowsVisible. Position in JSON does
            // not matter, because the reader looks each field up by key.
            JSONNode rows_node = new JSONArray();
            foreach( VisibilityGroupSerializer serializer in rows)
            {
                rows_node.Add("", serializer.SerializeToJson(null));
            }
            node["rows"] = rows_node;
            node["rowsVisible"].AsInt = rowsVisible ? 1 : 0;
            node["visButtonHighlight"].AsInt = visButtonHighlight ? 1 : 0;
            node["visible"].AsInt = visible ? 1 : 0;
        }
        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                // Any value above 0 reads as true: 2 gives true, while 0 or -1 gives false.
                buttonHighlight = node["buttonHighlight"].AsInt > 0;
                groupIndex = (int)node["groupIndex"].AsInt;
                hasRows = node["hasRows"].AsInt > 0;
                headerHighlight = node["headerHighlight"].AsInt > 0;
                id = (int)node["id"].AsInt;
                name = node["name"].Value;
                rowIndex = (int)node["rowIndex"].AsInt;
                // Restores a null list first, so reading works even on an object whose rows field
                // was set to null.
                if (rows == null)
                {
                    rows = new List<VisibilityGroupSerializer>();
                }
                // Old children are discarded, and each array entry becomes a new
                // VisibilityGroupSerializer that recursively reads its own rows.
                rows.Clear();
                JSONNode rows_node = node["rows"];
                for (int i = 0; i < rows_node.Count; i++)
                {
                    VisibilityGroupSerializer serializer = new VisibilityGroupSerializer();
                    serializer.DeserializeFromJson(rows_node[i]);
                    rows.Add(serializer);
                }
                rowsVisible = node["rowsVisible"].AsInt > 0;
                visButtonHighlight = node["visButtonHighlight"].AsInt > 0;
                visible = node["visible"].AsInt > 0;
            }
            catch (System.Exception ex)
            {
            }
        }

        public void SerializeToBytes(Port.ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(Port.ByteSerializer bs)
        {
            // Tags 1 to 11 follow the field order here. The reader dispatches on the tag number,
            // so renumbering a tag stops data written with the old number from loading into that
            // field.
            bs.WriteKey((byte)1);
            bs.Write(buttonHighlight);
            bs.WriteKey((byte)2);
            bs.Write(groupIndex);
            bs.WriteKey((byte)3);
            bs.Write(hasRows);
            bs.WriteKey((byte)4);
            bs.Write(headerHighlight);
            bs.WriteKey((byte)5);
            bs.Write(id);
            bs.WriteKey((byte)6);
            bs.Write(name);
            bs.WriteKey((byte)7);
            bs.Write(rowIndex);
            bs.WriteKey((byte)8);
            // Tag 8 carries a count followed by that many complete group blocks, each closed by
            // its own end key, before tag 9 is written.
            bs.Write(rows.Count);
            foreach (VisibilityGroupSerializer serializer in rows)
            {
                serializer.SerializeToBytes(bs);
            }
            bs.WriteKey((byte)9);
            bs.Write(rowsVisible);
            bs.WriteKey((byte)10);
            bs.Write(visButtonHighlight);
            bs.WriteKey((byte)11);
            bs.Write(visible);
        }

        public void DeserializeFromBytes(Port.ByteSerializer bs)
        {
            Byte key;
            // Loops until the end key of this row; the end keys of nested groups are consumed
            // inside their own DeserializeFromBytes calls, so they do not stop this loop.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, Port.ByteSerializer bs)
        {
            switch (key)
            {
                case 1:
                    buttonHighlight = bs.ReadBool();
                    break;
                case 2:
                    groupIndex = bs.ReadInt();
                    break;
                case 3:
                    hasRows = bs.ReadBool();
                    break;
                case 4:
                    headerHighlight = bs.ReadBool();
                    break;
                case 5:
                    id = bs.ReadInt();
                    break;
                case 6:
                    name = bs.ReadString();
                    break;
                case 7:
                    rowIndex = bs.ReadInt();
                    break;
                case 8:
                {
                    int count = bs.ReadInt();
                    // Clears the list first and then reads exactly count nested group blocks; with
                    // a count of 0 the list ends up empty.
                    rows.Clear();
                    for(int i=0; i<count; i++)
                    {
                        VisibilityGroupSerializer serializer = new VisibilityGroupSerializer();
                        serializer.DeserializeFromBytes(bs);
                        rows.Add(serializer);
                    }
                    break;
                }
                case 9:
                    rowsVisible = bs.ReadBool();
                    break;
                case 10:
                    visButtonHighlight = bs.ReadBool();
                    break;
                case 11:
                    visible = bs.ReadBool();
                    break;
            }
        }
    }
}
