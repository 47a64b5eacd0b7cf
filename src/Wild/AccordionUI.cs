/*
 * Converts a whole accordion UI, made of its groups, display flags, a name and an object id, to
 * and from JSON and a keyed binary stream. Serialization goes down three levels: this class writes
 * each AccordionGroupSerializer, and each group writes its AccordionRowSerializer rows. Reading
 * rebuilds the same tree in the same order. The public methods only wrap protected virtual hooks,
 * so subclasses add fields by overriding those hooks.
 */
using System;
using System.Collections.Generic;
using Port;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Serializer class for the AccordionUI.
    /// </summary>
    public class AccordionUISerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type() for the accordion UI.
        /// </summary>
        public const string ClassType = "Aui";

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
            // Malformed data is dropped silently, and nothing reports the failure to the caller.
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
            // Groups are written first, as a JSON array of group objects that each embed their own
            // rows array.
            SimpleJSON.JSONNode groupsNode = new SimpleJSON.JSONArray();
            foreach (AccordionGroupSerializer item in groups)
            {
                groupsNode.Add("", item.SerializeToJson());
            }
            node["groups"] = groupsNode;
            node["isSimple"].AsInt = (isSimple ? 1 : 0);
            // Name and objectId are left out when they are null or empty.
            if (!String.IsNullOrEmpty(name))
            {
                node["name"] = name;
            }
            if (!String.IsNullOrEmpty(objectId))
            {
                node["objectId"] = objectId;
            }
            // Flags are stored as 1 or 0.
            node["objectNotSupported"].AsInt = (objectNotSupported ? 1 : 0);
            node["scrolling"].AsInt = (scrolling ? 1 : 0);
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                // Groups are appended to the existing list; a null list is first replaced with a
                // new one.
                if (groups == null) { groups = new List<AccordionGroupSerializer>(); }
                SimpleJSON.JSONNode groupsNode = node["groups"];
                for (int i = 0; i < groupsNode.Count; i++)
                {
                    // Groups are always rebuilt as plain AccordionGroupSerializer objects, because
                    // no type tag is stored for them.
                    AccordionGroupSerializer item = new AccordionGroupSerializer();
                    item.DeserializeFromJson(groupsNode[i]);
                    groups.Add(item);
                }
                // An absent flag reads as 0 and therefore as false.
                isSimple = node["isSimple"].AsInt > 0;
                name = node["name"].Value;
                objectId = node["objectId"].Value;
                objectNotSupported = node["objectNotSupported"].AsInt > 0;
                scrolling = node["scrolling"].AsInt > 0;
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
            // The count comes before the groups so the reader knows how many group records to
            // consume, each closed by its own end key. For example, one group holding two rows
            // writes the int 1, then the group's fields with the 2 rows nested, then the group's
            // end key.
            bs.Write(groups.Count);
            foreach (AccordionGroupSerializer item in groups)
            {
                item.SerializeToBytes(bs);
            }
            bs.WriteKey(0x2);
            bs.Write(isSimple);
            bs.WriteKey(0x3);
            bs.Write(name);
            bs.WriteKey(0x4);
            bs.Write(objectId);
            bs.WriteKey(0x5);
            bs.Write(objectNotSupported);
            bs.WriteKey(0x6);
            bs.Write(scrolling);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            // Reads key and value pairs until the end key written by SerializeToBytes.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            // Unlisted keys read no value, so any new field needs a matching case here.
            switch (key)
            {
                case 0x1:
                    int count;
                    count = bs.ReadInt();
                    // Each group reads up to its own end key, which leaves the stream at this
                    // object's next key.
                    for (int i = 0; i < count; ++i)
                    {
                        AccordionGroupSerializer item = new AccordionGroupSerializer();
                        item.DeserializeFromBytes(bs);
                        groups.Add(item);
                    }
                    break;
                case 0x2:
                    isSimple = bs.ReadBool();
                    break;
                case 0x3:
                    name = bs.ReadString();
                    break;
                case 0x4:
                    objectId = bs.ReadString();
                    break;
                case 0x5:
                    objectNotSupported = bs.ReadBool();
                    break;
                case 0x6:
                    scrolling = bs.ReadBool();
                    break;
            }
        }
        /// <summary>
        /// Starts empty, so a fresh instance serializes with a group count of 0.
        /// </summary>
        public List<AccordionGroupSerializer> groups = new List<AccordionGroupSerializer>();
        public bool isSimple;
        public string name;
        public string objectId;
        public bool objectNotSupported;
        public bool scrolling;
    }
}
