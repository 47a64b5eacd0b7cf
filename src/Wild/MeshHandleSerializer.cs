/*
 * Holds a handle's cubitId, an integer index and state, and a nested TransformSerializer, and
 * converts them to and from JSON and a keyed byte stream. SerializeToJson fills a new object
 * through the virtual SerializeDataToJson, and Flatten and Unflatten wrap that as a string. In
 * bytes each field follows a one-byte key from 1 to 4, the record ends with an end key, and
 * DeserializeFromBytes reads keys until that end key, passing each one to
 * DeserializeDataFromBytes.
 */
using Port;
using SimpleJSON;
using UnityEngine;
using Wild;
namespace Wild
{
    
    public class MeshHandleSerializer : global::Port.ISerializer, global::Port.IBinarySerializer
    {
        
        public string cubitId;
        
        public int index;
        
        public int state;
        
        /// <summary>
        /// Starts non-null, but either reader may set it to null when the data marks it absent.
        /// </summary>
        public TransformSerializer transform = new TransformSerializer();
        
        public const string ClassType = "Mh";
        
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
            // Parse and read errors are swallowed, leaving the instance unchanged or partly
            // filled.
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
            // A null or empty cubitId adds no key.
            if (!string.IsNullOrEmpty(this.cubitId))
            {
                node["cubitId"] = this.cubitId;
            }
            node["index"].AsInt = this.index;
            node["state"].AsInt = this.state;
            // The transform goes in with its _t tag only when non-null; a null transform writes
            // neither key.
            if (this.transform != null)
            {
                node["transform"] = this.transform.SerializeToJson();
                node["transform_t"] = this.transform.Type();
            }
        }
        
        /// <summary>Deserialize the data pushed into this instance from a json object</summary>
        public virtual void DeserializeFromJson(JSONNode node)
        {
            // One try block covers every field. A failure stops at that field, keeping earlier
            // values updated and later ones as they were.
            try
            {
                this.cubitId = node["cubitId"].Value;
                this.index = node["index"].AsInt;
                this.state = node["state"].AsInt;
                JSONNode _transform = node["transform"];
                // A null entry clears the field. Otherwise Port.Api.CreateSerializer gets the
                // transform_t tag, or a plain TransformSerializer is made when the tag is null or
                // empty, and the result is filled from the node.
                if ((_transform == null))
                {
                    this.transform = null;
                }
                else
                {
                    var s_transform = ((string)(node["transform_t"]));
                    TransformSerializer v_transform;
                    if (!string.IsNullOrEmpty(s_transform))
                    {
                        v_transform = global::Port.Api.CreateSerializer<TransformSerializer>(s_transform);
                    }
                    else
                    {
                        v_transform = new TransformSerializer();
                    }
                    v_transform.DeserializeFromJson(_transform);
                    this.transform = v_transform;
                }
            }
            catch (System.Exception)
            {
            }
        }
        
        /// <summary>Serialize this instance to a ByteSerializer</summary>
        public void SerializeToBytes(global::Port.ByteSerializer bs)
        {
            this.SerializeDataToBytes(bs);
            // The end key lets a containing serializer's reader find where this record stops.
            bs.WriteEndKey();
        }
        
        /// <summary>Serialize the data of this instance into a ByteSerializer</summary>
        protected virtual void SerializeDataToBytes(global::Port.ByteSerializer bs)
        {
            // Keys 1 to 4 must match the switch cases below, with the same value type after each
            // key.
            bs.WriteKey(1);
            bs.Write(this.cubitId);
            bs.WriteKey(2);
            bs.Write(this.index);
            bs.WriteKey(3);
            bs.Write(this.state);
            bs.WriteKey(4);
            // A null transform writes 4, 1. A non-null one writes 4, 2, its type tag, its fields
            // and its own end key.
            if (this.transform == null)
            {
                bs.WriteKey(1);
            }
            else
            {
                bs.WriteKey(2);
                bs.Write(this.transform.Type());
                this.transform.SerializeToBytes(bs);
            }
        }
        
        /// <summary>Deserialize the data of this instance from a ByteSerializer</summary>
        public void DeserializeFromBytes(global::Port.ByteSerializer bs)
        {
            byte key;
            // The loop reads keys until the end key, so fields may appear in any order and a
            // missing key leaves that field unchanged.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                this.DeserializeDataFromBytes(key, bs);
            }
        }
        
        /// <summary>Deserialize from the ByteSerializer the instance specific data, as defined by the key</summary>
        protected virtual void DeserializeDataFromBytes(byte key, global::Port.ByteSerializer bs)
        {
            byte _null;
            switch (key)
            {
                case 1:
                    this.cubitId = bs.ReadString();
                    break;
                case 2:
                    this.index = bs.ReadInt();
                    break;
                case 3:
                    this.state = bs.ReadInt();
                    break;
                case 4:
                    // Any marker other than 1 or 2 throws, and nothing in the byte path catches
                    // it.
                    _null = bs.ReadKey();
                    if ((_null == 1))
                    {
                        this.transform = null;
                    }
                    else
                    {
                        if ((_null == 2))
                        {
                            // The tag read first selects the instance, which then reads its own
                            // fields up to its end key.
                            this.transform = global::Port.Api.CreateSerializer<TransformSerializer>(bs.ReadString());
                            this.transform.DeserializeFromBytes(bs);
                        }
                        else
                        {
                            throw new System.Exception("Unknown null/not null key");
                        }
                    }
                    break;
            }
        }
    }
}
