/*
 * Converts one visibility group, with its list of VisibilityRowSerializer children, to and from
 * JSON and a keyed binary stream. Each row can in turn hold groups, so a whole tree is written by
 * recursion. Flatten and Unflatten wrap the JSON path. SerializeToBytes writes tagged fields and
 * then an end key, and DeserializeFromBytes reads tags until that end key, passing each one to a
 * per-field switch. Subclasses can extend both formats by overriding the protected Data methods.
 */
namespace Wild
{
    using SimpleJSON;
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using UnityEngine;

    public class VisibilityGroupSerializer : Port.ISerializer, Port.IBinarySerializer
    {
        public int groupDepth = 0;
        public int groupIndex = 0;
        public int id = 0;
        public string name;
        public int packedState = 0;
        public List<VisibilityRowSerializer> rows = new List<VisibilityRowSerializer>();

        /// <summary>
        /// Tag returned by Type(); the method is virtual so that a subclass can report its own tag
        /// instead.
        /// </summary>
        public const string ClassType = "Vgs";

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
            // Starts from an empty JSON object that the virtual SerializeDataToJson fills, so a
            // subclass override adds its keys to the same node after calling the base.
            JSONNode jsonData = SimpleJSON.JSONNode.Parse("{}");
            SerializeDataToJson(jsonData);
            return jsonData;
        }

        protected virtual void SerializeDataToJson(JSONNode node)
        {
            node["groupDepth"].AsInt = groupDepth;
            node["groupIndex"].AsInt = groupIndex;
            node["id"].AsInt = id;
            // Null and empty names are both left out, so after a round trip the two cannot be told
            // apart.
            if(!string.IsNullOrEmpty(name))
            {
                node["name"] = name;
            }
            node["packedState"].AsInt = packedState;
            // Each row is nested as its own JSON object inside an array, and the array is written
            // even when the list is empty.
            JSONNode rows_node = new JSONArray();
            foreach( VisibilityRowSerializer serializer in rows)
            {
                rows_node.Add("", serializer.SerializeToJson(null));
            }
            node["rows"] = rows_node;
        }
        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                groupDepth = (int)node["groupDepth"].AsInt;
                groupIndex = (int)node["groupIndex"].AsInt;
                id = (int)node["id"].AsInt;
                name = node["name"].Value;
                packedState = (int)node["packedState"].AsInt;
                // Rebuilds the list in place: existing rows are dropped and a new row object is
                // made for each array entry, so an array of 3 entries gives rows.Count == 3.
                if (rows == null)
                {
                    rows = new List<VisibilityRowSerializer>();
                }
                rows.Clear();
                JSONNode rows_node = node["rows"];
                for (int i = 0; i < rows_node.Count; i++)
                {
                    VisibilityRowSerializer serializer = new VisibilityRowSerializer();
                    serializer.DeserializeFromJson(rows_node[i]);
                    rows.Add(serializer);
                }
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
            // Each field is preceded by a one-byte tag from 1 to 6. The reader matches fields by
            // tag, not by position, so the numbers must stay the same on both sides.
            bs.WriteKey((byte)1);
            bs.Write(groupDepth);
            bs.WriteKey((byte)2);
            bs.Write(groupIndex);
            bs.WriteKey((byte)3);
            bs.Write(id);
            bs.WriteKey((byte)4);
            bs.Write(name);
            bs.WriteKey((byte)5);
            bs.Write(packedState);
            bs.WriteKey((byte)6);
            // Writes the row count and then each row's own tagged block with its end key; the
            // reader uses the count to know how many nested blocks follow tag 6.
            bs.Write(rows.Count);
            foreach (VisibilityRowSerializer serializer in rows)
            {
                serializer.SerializeToBytes(bs);
            }
        }

        public void DeserializeFromBytes(Port.ByteSerializer bs)
        {
            Byte key;
            // Reads a tag and then its value, repeating until the end key written by
            // SerializeToBytes. A nested row consumes its own end key, so this loop resumes on the
            // group's next tag.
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
                    groupDepth = bs.ReadInt();
                    break;
                case 2:
                    groupIndex = bs.ReadInt();
                    break;
                case 3:
                    id = bs.ReadInt();
                    break;
                case 4:
                    name = bs.ReadString();
                    break;
                case 5:
                    packedState = bs.ReadInt();
                    break;
                case 6:
                {
                    int count = bs.ReadInt();
                    // Clears the list before adding, so reading into a reused object replaces the
                    // old rows instead of appending to them. A count of 0 leaves the list empty.
                    rows.Clear();
                    for(int i=0; i<count; i++)
                    {
                        VisibilityRowSerializer serializer = new VisibilityRowSerializer();
                        serializer.DeserializeFromBytes(bs);
                        rows.Add(serializer);
                    }
                    break;
                }
            }
        }
    }
}
