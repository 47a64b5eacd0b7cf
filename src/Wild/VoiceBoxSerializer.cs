/*
 * Converts two flags, listening and open, and a text string to and from JSON and a three-tag
 * binary format. The public methods delegate to protected virtual Data methods, so a subclass can
 * add fields after the base ones. Binary reading dispatches each tag until it reaches the end key.
 */
namespace Wild
{
    using SimpleJSON;
    using System;
    using UnityEngine;

    public class VoiceBoxSerializer : Port.ISerializer, Port.IBinarySerializer
    {
        public bool listening = false;
        public bool open = false;
        public string text;

        public const string ClassType = "Vo";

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
            // Flags are stored as the integers 1 or 0, and text is left out of the JSON when it is
            // null or empty.
            node["listening"].AsInt = listening ? 1 : 0;
            node["open"].AsInt = open ? 1 : 0;
            if(!string.IsNullOrEmpty(text))
            {
                node["text"] = text;
            }
        }
        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                // Any flag value above 0 reads as true, so 1 and 5 both give true.
                listening = node["listening"].AsInt > 0;
                open = node["open"].AsInt > 0;
                text = node["text"].Value;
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
            // Tags 1 to 3 identify the fields. The reader switches on them, so field order in the
            // stream does not matter, but the tag numbers must match.
            bs.WriteKey((byte)1);
            bs.Write(listening);
            bs.WriteKey((byte)2);
            bs.Write(open);
            bs.WriteKey((byte)3);
            bs.Write(text);
        }

        public void DeserializeFromBytes(Port.ByteSerializer bs)
        {
            Byte key;
            // Stops at the end key written by SerializeToBytes, with each tag followed by exactly
            // one value.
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
                    listening = bs.ReadBool();
                    break;
                case 2:
                    open = bs.ReadBool();
                    break;
                case 3:
                    text = bs.ReadString();
                    break;
            }
        }
    }
}
