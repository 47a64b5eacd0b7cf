using Port;
using SimpleJSON;
using UnityEngine;
using Wild;
namespace Wild
{
    
    /// <summary>
    /// Declares no fields, so its JSON form is always an empty object and its byte form is only the
    /// end key. Subclasses add data by overriding the protected hooks.
    /// </summary>
    public class LegacyAvatarDescSerializer : global::Port.ISerializer, global::Port.IBinarySerializer
    {
        
        public const string ClassType = "LAD";
        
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
            // A parse or read failure is swallowed, and the instance keeps the values it had
            // before the call.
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
        }
        
        /// <summary>
        /// Reads nothing; an override fills its own fields from the node.
        /// </summary>
        public virtual void DeserializeFromJson(JSONNode node)
        {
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
        }
        
        /// <summary>Deserialize the data of this instance from a ByteSerializer</summary>
        public void DeserializeFromBytes(global::Port.ByteSerializer bs)
        {
            byte key;
            // Keys are read until the end marker written by SerializeToBytes, so every writer of
            // this type must finish with WriteEndKey.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                this.DeserializeDataFromBytes(key, bs);
            }
        }
        
        /// <summary>Deserialize from the ByteSerializer the instance specific data, as defined by the key</summary>
        protected virtual void DeserializeDataFromBytes(byte key, global::Port.ByteSerializer bs)
        {
        }
    }
}
