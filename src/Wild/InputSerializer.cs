/*
 * Carries a controller input snapshot: two button flags, a two-component trackpad axis and a
 * trigger value. It converts these to and from JSON and a keyed byte stream. The vector goes
 * through the shared Serializer helpers, JsonFrom and Vector2FromJson for JSON and Vector2ToBytes
 * and Vector2FromBytes for bytes. The other fields use the plain JSON accessors and ByteSerializer
 * calls, and binary keys 1 to 4 follow the field order.
 */
using System;
using Port;
using SimpleJSON;
using UnityEngine;

namespace Wild
{
    public class InputSerializer : ISerializer, IBinarySerializer
    {
        public bool grip;
        public bool trackpad;
        public Vector2 trackpadAxis;
        public float triggerAxis;
        public const string ClassType = "In";

        public virtual string Type()
        {
            return ClassType;
        }

        public string Flatten(IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        public void Unflatten(string data)
        {
            try
            {
                JSONNode node = JSON.Parse(data);
                DeserializeFromJson(node);
            }
            catch (Exception)
            {
            }
        }

        public JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            JSONNode node = JSON.Parse("{}");
            SerializeDataToJson(node);

            return node;
        }

        protected virtual void SerializeDataToJson(JSONNode node)
        {
            node["grip"].AsInt = grip ? 1 : 0;
            node["trackpad"].AsInt = trackpad ? 1 : 0;
            // The vector is stored as whatever node Serializer.JsonFrom builds and is read back by
            // Serializer.Vector2FromJson, so the two must agree on its layout.
            node["trackpadAxis"] = Serializer.JsonFrom(trackpadAxis);
            node["triggerAxis"].AsFloat = triggerAxis;
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                // Any positive number reads as pressed; 0 or a negative value reads as released.
                grip = node["grip"].AsInt > 0;
                trackpad = node["trackpad"].AsInt > 0;
                trackpadAxis = Serializer.Vector2FromJson(node["trackpadAxis"]);
                triggerAxis = node["triggerAxis"].AsFloat;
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
            bs.WriteKey((byte) 1);
            bs.Write(grip);
            bs.WriteKey((byte) 2);
            bs.Write(trackpad);
            bs.WriteKey((byte) 3);
            // Key 3 has no single value. The bytes after it are those Vector2ToBytes writes, and
            // Vector2FromBytes under case 3 must read exactly the same amount so key 4 lines up.
            Serializer.Vector2ToBytes(trackpadAxis, bs);
            bs.WriteKey((byte) 4);
            bs.Write(triggerAxis);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey) DeserializeDataFromBytes(key, bs);
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 1:
                    grip = bs.ReadBool();
                    break;
                case 2:
                    trackpad = bs.ReadBool();
                    break;
                case 3:
                    trackpadAxis = Serializer.Vector2FromBytes(bs);
                    break;
                case 4:
                    triggerAxis = bs.ReadFloat();
                    break;
            }
        }
    }
}
