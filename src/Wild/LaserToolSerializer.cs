/*
 * Carries a laser tool's end point and integer state, and converts them to and from JSON and a
 * keyed byte stream. The Vector3 end point goes through the shared Serializer helpers in both
 * formats: JsonFrom with Vector3FromJson, and Vector3ToBytes with Vector3FromBytes. state is a
 * plain integer. Binary key 1 is the end point and key 2 is the state, and the reader loops until
 * the end key.
 */
using System;
using Port;
using SimpleJSON;
using UnityEngine;

namespace Wild
{
    public class LaserToolSerializer : ISerializer, IBinarySerializer
    {
        public Vector3 endPoint;
        public int state;
        public const string ClassType = "Lp";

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
            // The layout of the end point node is set by Serializer.JsonFrom, and Vector3FromJson
            // must read that same layout back.
            node["endPoint"] = Serializer.JsonFrom(endPoint);
            node["state"].AsInt = state;
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                endPoint = Serializer.Vector3FromJson(node["endPoint"]);
                state = node["state"].AsInt;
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
            // Key 1 is followed by however many bytes Vector3ToBytes writes, and case 1 below must
            // read them with Vector3FromBytes so key 2 lines up.
            Serializer.Vector3ToBytes(endPoint, bs);
            bs.WriteKey((byte) 2);
            bs.Write(state);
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
                    endPoint = Serializer.Vector3FromBytes(bs);
                    break;
                case 2:
                    state = bs.ReadInt();
                    break;
            }
        }
    }
}
