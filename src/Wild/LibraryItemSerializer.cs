/*
 * Holds one item's state (hover, loading and popped-out flags, an id, an integer type and a nested
 * TransformSerializer) and converts it to and from JSON and a keyed byte stream. On the JSON side,
 * SerializeToJson fills a new object through the virtual SerializeDataToJson. Flatten turns that
 * object into a string, and Unflatten parses a string back through DeserializeFromJson. On the
 * byte side, each field follows a one-byte key, SerializeToBytes closes the record with an end
 * key, and DeserializeFromBytes reads keys until that end key, passing each one to
 * DeserializeDataFromBytes.
 */
using Port;
using SimpleJSON;
using System;
using UnityEngine;
using Wild;
namespace Wild
{
    public class LibraryItemSerializer : global::Port.ISerializer, global::Port.IBinarySerializer
    {
        
        public bool hovering;
        
        public string id;
        
        public bool loading;
        
        public bool poppedOut;
        
        /// <summary>
        /// Starts non-null. Null is kept as its own state: JSON writes no transform keys, and the
        /// byte form writes a null marker. Both readers can set the field back to null.
        /// </summary>
        public TransformSerializer transform = new TransformSerializer();
        
        /// <summary>
        /// Copied as a plain integer in both formats; no range is applied here.
        /// </summary>
        public int type;
        
        public const string ClassType = "Li";
        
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
            // Parse and read errors are swallowed, so bad input leaves the instance unchanged or
            // partly filled, with no signal to the caller.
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
            // Booleans are written as 1 or 0; the reader treats any value above 0 as true.
            node["hovering"].AsInt = this.hovering == true ? 1 : 0;
            // A null or empty id adds no key, so the JSON form cannot tell those two apart.
            if (!string.IsNullOrEmpty(this.id))
            {
                node["id"] = this.id;
            }
            node["loading"].AsInt = this.loading == true ? 1 : 0;
            node["poppedOut"].AsInt = this.poppedOut == true ? 1 : 0;
            if (this.transform != null)
            {
                // The type tag is stored next to the nested object so the reader can pass it to
                // Port.Api.CreateSerializer.
                node["transform"] = this.transform.SerializeToJson();
                node["transform_t"] = this.transform.Type();
            }
            node["type"].AsInt = this.type;
        }
        
        /// <summary>Deserialize the data pushed into this instance from a json object</summary>
        public virtual void DeserializeFromJson(JSONNode node)
        {
            // Fields are read in order inside one try block. An exception stops at the failing
            // field, leaving earlier fields updated and later ones as they were.
            try
            {
                this.hovering = node["hovering"].AsInt > 0;
                this.id = node["id"].Value;
                this.loading = node["loading"].AsInt > 0;
                this.poppedOut = node["poppedOut"].AsInt > 0;
                JSONNode _transform = node["transform"];
                // A null transform entry clears the field. Otherwise the object comes from
                // Port.Api.CreateSerializer with the transform_t tag, or is a plain new
                // TransformSerializer when that tag is null or empty, and is then filled from the
                // nested node.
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
                this.type = node["type"].AsInt;
            }
            catch (System.Exception)
            {
            }
        }
        
        /// <summary>Serialize this instance to a ByteSerializer</summary>
        public void SerializeToBytes(global::Port.ByteSerializer bs)
        {
            this.SerializeDataToBytes(bs);
            // The end key closes this record. DeserializeFromBytes stops on it, which lets this
            // record sit inside another serializer's stream.
            bs.WriteEndKey();
        }
        
        /// <summary>Serialize the data of this instance into a ByteSerializer</summary>
        protected virtual void SerializeDataToBytes(global::Port.ByteSerializer bs)
        {
            // Keys 1 to 6 must match the cases in DeserializeDataFromBytes, both in number and in
            // the value type read after each key.
            bs.WriteKey(1);
            bs.Write(this.hovering);
            bs.WriteKey(2);
            bs.Write(this.id);
            bs.WriteKey(3);
            bs.Write(this.loading);
            bs.WriteKey(4);
            bs.Write(this.poppedOut);
            bs.WriteKey(5);
            // The transform is written as marker 1 for null, or marker 2 followed by its type tag
            // and its own record. A non-null transform gives: 5, 2, tag string, transform fields,
            // end key, then key 6.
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
            bs.WriteKey(6);
            bs.Write(this.type);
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
            byte _null;
            switch (key)
            {
                case 1:
                    this.hovering = bs.ReadBool();
                    break;
                case 2:
                    this.id = bs.ReadString();
                    break;
                case 3:
                    this.loading = bs.ReadBool();
                    break;
                case 4:
                    this.poppedOut = bs.ReadBool();
                    break;
                case 5:
                    // A marker other than 1 or 2 throws. The byte path has no catch, so the
                    // exception reaches the caller.
                    _null = bs.ReadKey();
                    if ((_null == 1))
                    {
                        this.transform = null;
                    }
                    else
                    {
                        if ((_null == 2))
                        {
                            // The tag read here selects the instance. That instance then reads its
                            // fields up to its own end key, leaving the stream at this record's
                            // next key.
                            this.transform = global::Port.Api.CreateSerializer<TransformSerializer>(bs.ReadString());
                            this.transform.DeserializeFromBytes(bs);
                        }
                        else
                        {
                            throw new System.Exception("Unknown null/not null key");
                        }
                    }
                    break;
                case 6:
                    this.type = bs.ReadInt();
                    break;
            }
        }
    }
}
