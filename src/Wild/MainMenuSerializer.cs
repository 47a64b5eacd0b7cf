/*
 * Carries a menu's state (category index and label, a float transition value, hover and open
 * flags, an item label, a list of LibraryItemSerializer entries, and nested TransformSerializer
 * and VoiceBoxSerializer objects) and converts it to and from JSON and a keyed byte stream. The
 * JSON path runs SerializeToJson into SerializeDataToJson, and Flatten and Unflatten wrap it as a
 * string. The byte path writes each field after a one-byte key and closes with an end key, and the
 * reader loops over keys until that end key. Each list entry and nested object writes its own
 * complete record inside this one, so records nest.
 */
using Port;
using SimpleJSON;
using System;
using System.Collections.Generic;
using UnityEngine;
using Wild;
namespace Wild
{
    
    public class MainMenuSerializer : global::Port.ISerializer, global::Port.IBinarySerializer
    {
        
        public int categoryI;
        
        public string categoryLabel;
        
        public float categoryTransitionDelta;
        
        public bool hoverFrame;
        
        public bool hoverPortal;
        
        public string itemLabel;

        /// <summary>
        /// List order is kept in both formats: the JSON array and the byte stream both follow it.
        /// </summary>
        public List<LibraryItemSerializer> items = new List<LibraryItemSerializer>();
        
        public bool open;
        
        /// <summary>
        /// Both nested fields start non-null, and null is kept as a distinct state in both formats.
        /// </summary>
        public TransformSerializer transform = new TransformSerializer();
        
        public VoiceBoxSerializer voice = new VoiceBoxSerializer();
        
        public const string ClassType = "Ki";
        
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
            // Errors from parsing or reading are swallowed, leaving the instance unchanged or
            // partly filled.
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
            node["categoryI"].AsInt = this.categoryI;
            if (!string.IsNullOrEmpty(this.categoryLabel))
            {
                node["categoryLabel"] = this.categoryLabel;
            }
            // Stored as a float in both formats; no range is applied here.
            node["categoryTransitionDelta"].AsFloat = this.categoryTransitionDelta;
            node["hoverFrame"].AsInt = this.hoverFrame == true ? 1 : 0;
            node["hoverPortal"].AsInt = this.hoverPortal == true ? 1 : 0;
            if (!string.IsNullOrEmpty(this.itemLabel))
            {
                node["itemLabel"] = this.itemLabel;
            }
            // Items go into a JSON array in list order. Each element is that item's full object
            // from its own SerializeToJson.
            JSONNode _items = new JSONArray();
            foreach (var val in this.items)
            {
                _items.Add("", val.SerializeToJson());
            }
            node["items"] = _items;
            node["open"].AsInt = this.open == true ? 1 : 0;
            // A nested object is written only when non-null, paired with a _t type tag. A null
            // object writes neither key.
            if (this.transform != null)
            {
                node["transform"] = this.transform.SerializeToJson();
                node["transform_t"] = this.transform.Type();
            }
            if (this.voice != null)
            {
                node["voice"] = this.voice.SerializeToJson();
                node["voice_t"] = this.voice.Type();
            }
        }
        
        /// <summary>Deserialize the data pushed into this instance from a json object</summary>
        public virtual void DeserializeFromJson(JSONNode node)
        {
            // Reading runs in one try block. An exception stops at the failing field, leaving
            // earlier fields updated and later ones untouched.
            try
            {
                this.categoryI = node["categoryI"].AsInt;
                this.categoryLabel = node["categoryLabel"].Value;
                this.categoryTransitionDelta = node["categoryTransitionDelta"].AsFloat;
                this.hoverFrame = node["hoverFrame"].AsInt > 0;
                this.hoverPortal = node["hoverPortal"].AsInt > 0;
                this.itemLabel = node["itemLabel"].Value;
                // The list is recreated if null and then cleared, so afterwards it holds only the
                // entries from this node, in array order.
                if ((this.items == null))
                {
                    this.items = new List<LibraryItemSerializer>();
                }
                this.items.Clear();
                JSONNode _items = node["items"];
                for (int _items_I = 0; (_items_I < _items.Count); _items_I = (_items_I + 1))
                {
                    // Each array element becomes a new LibraryItemSerializer filled from that
                    // element.
                    var val = new LibraryItemSerializer();
                    val.DeserializeFromJson(_items[_items_I]);
                    this.items.Add(val);
                }
                this.open = node["open"].AsInt > 0;
                JSONNode _transform = node["transform"];
                // For both transform and voice, a null entry clears the field. Otherwise the _t
                // tag goes to Port.Api.CreateSerializer, with a plain new object used when the tag
                // is null or empty, and the result is filled from the nested node.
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
                JSONNode _voice = node["voice"];
                if ((_voice == null))
                {
                    this.voice = null;
                }
                else
                {
                    var s_voice = ((string)(node["voice_t"]));
                    VoiceBoxSerializer v_voice;
                    if (!string.IsNullOrEmpty(s_voice))
                    {
                        v_voice = global::Port.Api.CreateSerializer<VoiceBoxSerializer>(s_voice);
                    }
                    else
                    {
                        v_voice = new VoiceBoxSerializer();
                    }
                    v_voice.DeserializeFromJson(_voice);
                    this.voice = v_voice;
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
            // The single end key closes the menu record after all fields, nested records included.
            bs.WriteEndKey();
        }
        
        /// <summary>Serialize the data of this instance into a ByteSerializer</summary>
        protected virtual void SerializeDataToBytes(global::Port.ByteSerializer bs)
        {
            // Keys 1 to 10 must stay in step with the cases in DeserializeDataFromBytes, including
            // the value type written after each key.
            bs.WriteKey(1);
            bs.Write(this.categoryI);
            bs.WriteKey(2);
            bs.Write(this.categoryLabel);
            bs.WriteKey(3);
            bs.Write(this.categoryTransitionDelta);
            bs.WriteKey(4);
            bs.Write(this.hoverFrame);
            bs.WriteKey(5);
            bs.Write(this.hoverPortal);
            bs.WriteKey(6);
            bs.Write(this.itemLabel);
            // The list is written as key 7, then the count as an int, then each item's full record
            // ending in its own end key. Two items give: 7, 2, item one's fields, end key, item
            // two's fields, end key.
            bs.WriteKey(7);
            bs.Write(this.items.Count);
            foreach (var val in this.items)
            {
                val.SerializeToBytes(bs);
            }
            bs.WriteKey(8);
            bs.Write(this.open);
            bs.WriteKey(9);
            // Each nested object is written as marker 1 for null, or marker 2 followed by its type
            // tag and its own record.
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
            bs.WriteKey(10);
            if (this.voice == null)
            {
                bs.WriteKey(1);
            }
            else
            {
                bs.WriteKey(2);
                bs.Write(this.voice.Type());
                this.voice.SerializeToBytes(bs);
            }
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
            int _items;
            int _itemsc;
            byte _null;
            switch (key)
            {
                case 1:
                    this.categoryI = bs.ReadInt();
                    break;
                case 2:
                    this.categoryLabel = bs.ReadString();
                    break;
                case 3:
                    this.categoryTransitionDelta = bs.ReadFloat();
                    break;
                case 4:
                    this.hoverFrame = bs.ReadBool();
                    break;
                case 5:
                    this.hoverPortal = bs.ReadBool();
                    break;
                case 6:
                    this.itemLabel = bs.ReadString();
                    break;
                case 7:
                    // The count read first fixes how many item records follow. Each record is read
                    // up to its own end key, which leaves the stream at the menu's next key.
                    _items = bs.ReadInt();
                    _itemsc = 0;
                    // Clearing first means that key 7 replaces the items rather than adding to
                    // them.
                    this.items.Clear();
                    for (
                    ; (_itemsc < _items); 
                    _itemsc = (_itemsc + 1))
                    {
                        var val = new LibraryItemSerializer();
                        val.DeserializeFromBytes(bs);
                        this.items.Add(val);
                    }
                    break;
                case 8:
                    this.open = bs.ReadBool();
                    break;
                case 9:
                    // Marker 1 means null and 2 means a tagged object follows. Any other value
                    // throws, and nothing in the byte path catches that exception.
                    _null = bs.ReadKey();
                    if ((_null == 1))
                    {
                        this.transform = null;
                    }
                    else
                    {
                        if ((_null == 2))
                        {
                            this.transform = global::Port.Api.CreateSerializer<TransformSerializer>(bs.ReadString());
                            this.transform.DeserializeFromBytes(bs);
                        }
                        else
                        {
                            throw new System.Exception("Unknown null/not null key");
                        }
                    }
                    break;
                case 10:
                    _null = bs.ReadKey();
                    if ((_null == 1))
                    {
                        this.voice = null;
                    }
                    else
                    {
                        if ((_null == 2))
                        {
                            // The tag read from the stream selects the VoiceBoxSerializer
                            // instance, which then consumes its fields up to its own end key.
                            this.voice = global::Port.Api.CreateSerializer<VoiceBoxSerializer>(bs.ReadString());
                            this.voice.DeserializeFromBytes(bs);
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
