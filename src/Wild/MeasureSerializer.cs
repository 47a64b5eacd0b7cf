using Port;
using SimpleJSON;
using UnityEngine;
using Wild;
namespace Wild
{
    
    /// <summary>
    /// Holds two integers: byte keys 1 and 2, and JSON names equal to the field names.
    /// </summary>
    public class MeasureSerializer : global::Port.ISerializer, global::Port.IBinarySerializer
    {
        
        public int measureType;
        
        public int units;
        
        public const string ClassType = "MES";
        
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
            // Both values are always written, including zero, so a round-trip never loses a field.
            node["measureType"].AsInt = this.measureType;
            node["units"].AsInt = this.units;
        }
        
        /// <summary>Deserialize the data pushed into this instance from a json object</summary>
        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                this.measureType = node["measureType"].AsInt;
                this.units = node["units"].AsInt;
            }
            catch (System.Exception)
            {
            }
        }
        
        /// <summary>Serialize this instance to a ByteSerializer</summary>
        public void SerializeToBytes(global::Port.ByteSerializer bs)
        {
            // The end key closes this instance, and DeserializeFromBytes stops there.
            this.SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }
        
        /// <summary>Serialize the data of this instance into a ByteSerializer</summary>
        protected virtual void SerializeDataToBytes(global::Port.ByteSerializer bs)
        {
            bs.WriteKey(1);
            bs.Write(this.measureType);
            bs.WriteKey(2);
            bs.Write(this.units);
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
            // Each key reads one integer, mirroring SerializeDataToBytes. The numbering must stay
            // in step with the writer.
            switch (key)
            {
                case 1:
                    this.measureType = bs.ReadInt();
                    break;
                case 2:
                    this.units = bs.ReadInt();
                    break;
            }
        }
    }
}
