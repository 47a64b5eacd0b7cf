using Port;
using SimpleJSON;
using System;
using UnityEngine;
using Wild;
namespace Wild
{
    /// <summary>
    /// Byte keys 1 to 4 follow the field order and must match between the writer and the reader.
    /// </summary>
    public class LoginManagerSerializer : global::Port.ISerializer, global::Port.IBinarySerializer
    {
        
        public bool pin;
        
        public Vector3 pos;
        
        public Quaternion rot;
        
        public bool visible;
        
        public const string ClassType = "LMS";
        
        public virtual string Type()
        {
            return ClassType;
        }
        
        /// <summary>Convert the top level in this instance into a single string</summary>
        public string Flatten(global::Port.IKeyFilter filter = null)
        {
            return this.SerializeToJson(filter).ToString();
        }
        
        /// <summary>Fill the top level of this instance using the passed flattened string</summary>
        public void Unflatten(string data)
        {
            try
            {
                this.DeserializeFromJson(global::SimpleJSON.JSON.Parse(data));
            }
            catch (System.Exception)
            {
            }
        }
        
        /// <summary>Serialize this instance to a json object</summary>
        public JSONNode SerializeToJson(global::Port.IKeyFilter filter = null)
        {
            var node = JSONNode.Parse("{}");
            this.SerializeDataToJson(node);
            return node;
        }
        
        /// <summary>Serialize the data of this instance into a json object</summary>
        protected virtual void SerializeDataToJson(JSONNode node)
        {
            // Booleans are stored as 0 or 1 and read back as true for any value above zero.
            node["pin"].AsInt = this.pin == true ? 1 : 0;
            // Vector and rotation go through the Serializer helpers in both formats. Each reader
            // must use the helper that matches its writer.
            node["pos"] = Serializer.JsonFrom(this.pos);
            node["rot"] = Serializer.JsonFrom(this.rot);
            node["visible"].AsInt = this.visible == true ? 1 : 0;
        }
        
        /// <summary>Deserialize the data pushed into this instance from a json object</summary>
        public virtual void DeserializeFromJson(JSONNode node)
        {
            // An exception partway through keeps the fields already assigned and leaves the rest
            // as they were.
            try
            {
                this.pin = node["pin"].AsInt > 0;
                this.pos = Serializer.Vector3FromJson(node["pos"]);
                this.rot = Serializer.QuaternionFromJson(node["rot"]);
                this.visible = node["visible"].AsInt > 0;
            }
            catch (System.Exception)
            {
            }
        }
        
        /// <summary>Serialize this instance to a ByteSerializer</summary>
        public void SerializeToBytes(global::Port.ByteSerializer bs)
        {
            this.SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }
        
        /// <summary>Serialize the data of this instance into a ByteSerializer</summary>
        protected virtual void SerializeDataToBytes(global::Port.ByteSerializer bs)
        {
            // The end key is not written here. SerializeToBytes appends it once, after this method
            // returns.
            bs.WriteKey(1);
            bs.Write(this.pin);
            bs.WriteKey(2);
            Serializer.Vector3ToBytes(this.pos, bs);
            bs.WriteKey(3);
            Serializer.QuaternionToBytes(this.rot, bs);
            bs.WriteKey(4);
            bs.Write(this.visible);
        }
        
        /// <summary>Deserialize the data of this instance from a ByteSerializer</summary>
        public void DeserializeFromBytes(global::Port.ByteSerializer bs)
        {
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                this.DeserializeDataFromBytes(key, bs);
            }
        }
        
        /// <summary>Deserialize from the ByteSerializer the instance specific data, as defined by the key</summary>
        protected virtual void DeserializeDataFromBytes(byte key, global::Port.ByteSerializer bs)
        {
            // Each case consumes exactly the value its key was written with. The vector and
            // rotation cases rely on the Serializer helpers reading what their ToBytes
            // counterparts wrote.
            switch (key)
            {
                case 1:
                    this.pin = bs.ReadBool();
                    break;
                case 2:
                    this.pos = Serializer.Vector3FromBytes(bs);
                    break;
                case 3:
                    this.rot = Serializer.QuaternionFromBytes(bs);
                    break;
                case 4:
                    this.visible = bs.ReadBool();
                    break;
            }
        }
    }
}
