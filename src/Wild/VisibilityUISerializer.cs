/*
 * Converts the visibility panel's state to and from JSON and the keyed binary format: a list of
 * VisibilityGroupSerializer trees plus a name, a scrolling flag and a spaceId. It sits at the top
 * of the group and row hierarchy. Serializing it walks every group, and each group walks its rows
 * and their nested groups. VisibilityToolSerializer holds one instance and records its Type() so
 * that the matching class can be created again when it is read.
 */
namespace Wild
{
    using SimpleJSON;
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using UnityEngine;

    public class VisibilityUISerializer : Port.ISerializer, Port.IBinarySerializer
    {
        public List<VisibilityGroupSerializer> groups = new List<VisibilityGroupSerializer>();
        public string name;
        public bool scrolling = false;
        public string spaceId;

        public const string ClassType = "Vui";

        /// <summary>
        /// Virtual so that a subclass can report its own tag, which VisibilityToolSerializer stores
        /// and later passes to Port.Api.CreateSerializer.
        /// </summary>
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
            // The groups array is written even when it is empty, while name and spaceId are left
            // out when null or empty.
            JSONNode groups_node = new JSONArray();
            foreach( VisibilityGroupSerializer serializer in groups)
            {
                groups_node.Add("", serializer.SerializeToJson(null));
            }
            node["groups"] = groups_node;
            if(!string.IsNullOrEmpty(name))
            {
                node["name"] = name;
            }
            node["scrolling"].AsInt = scrolling ? 1 : 0;
            if(!string.IsNullOrEmpty(spaceId))
            {
                node["spaceId"] = spaceId;
            }
        }
        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                // Restores a null list before clearing, so reading works on an object whose groups
                // field was set to null.
                if (groups == null)
                {
                    groups = new List<VisibilityGroupSerializer>();
                }
                groups.Clear();
                JSONNode groups_node = node["groups"];
                for (int i = 0; i < groups_node.Count; i++)
                {
                    VisibilityGroupSerializer serializer = new VisibilityGroupSerializer();
                    serializer.DeserializeFromJson(groups_node[i]);
                    groups.Add(serializer);
                }
                name = node["name"].Value;
                // Any stored value above 0 makes scrolling true; 0 or a negative value makes it
                // false.
                scrolling = node["scrolling"].AsInt > 0;
                spaceId = node["spaceId"].Value;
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
            // Tag 1 carries the group count followed by that many self-terminated group blocks.
            // Tags 2 to 4 then carry the scalar fields.
            bs.WriteKey((byte)1);
            bs.Write(groups.Count);
            foreach (VisibilityGroupSerializer serializer in groups)
            {
                serializer.SerializeToBytes(bs);
            }
            bs.WriteKey((byte)2);
            bs.Write(name);
            bs.WriteKey((byte)3);
            bs.Write(scrolling);
            bs.WriteKey((byte)4);
            bs.Write(spaceId);
        }

        public void DeserializeFromBytes(Port.ByteSerializer bs)
        {
            Byte key;
            // Stops only at this object's end key; each nested group consumes its own end key
            // inside DeserializeFromBytes.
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
                {
                    int count = bs.ReadInt();
                    // Clears the list first, so the groups from the stream replace the existing
                    // ones instead of adding to them; a count of 0 leaves the list empty.
                    groups.Clear();
                    for(int i=0; i<count; i++)
                    {
                        VisibilityGroupSerializer serializer = new VisibilityGroupSerializer();
                        serializer.DeserializeFromBytes(bs);
                        groups.Add(serializer);
                    }
                    break;
                }
                case 2:
                    name = bs.ReadString();
                    break;
                case 3:
                    scrolling = bs.ReadBool();
                    break;
                case 4:
                    spaceId = bs.ReadString();
                    break;
            }
        }
    }
}
