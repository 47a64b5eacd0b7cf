/*
 * Extends the portfolio mode record with an ordered list of item records, a float scroll value and
 * an optional voiceTxt string. It reads and writes them both as SimpleJSON nodes and as keyed
 * binary fields. Each of the four overrides calls the base implementation first, so the base
 * class's fields come before these in the JSON node and in the byte stream. On binary reads, keys
 * 2, 3 and 4 are taken here and every other key goes to the base handler, so the base class must
 * not use these numbers for its own fields.
 */
using System.Collections.Generic;
using System;
using SimpleJSON;

namespace Wild
{
    public class PortfolioScrollSerializer : PortfolioModeSerializer
        {

            /// <summary>
            /// Type code stored next to this record when it sits in a parent field (as mode_t in
            /// JSON, or as the type string in bytes), and returned by the Type override below.
            /// </summary>
            public const string ClassType = "Ps";
            public override string Type()
            {
                return ClassType;
            }
            
            /// <summary>
            /// Starts as an empty list, not null, because both serializers iterate it without a
            /// null check.
            /// </summary>
            public List<PortfolioItemSerializer> items = new List<PortfolioItemSerializer>();
            public float scroll;
            public string voiceTxt;
        
            protected override void SerializeDataToJson(JSONNode node)
            {
                base.SerializeDataToJson(node);
                var itemsJson = new JSONArray();
                    foreach (var subValue in this.items)
                    {
                        itemsJson.Add("", subValue.SerializeToJson());
                    }
                    node["items"] = itemsJson;
                node["scroll"].AsFloat = this.scroll;
                // A null or empty voiceTxt leaves the key out of the JSON, while the byte path
                // always writes it.
                if (!string.IsNullOrEmpty(this.voiceTxt))
                    {
                        node["voiceTxt"] = this.voiceTxt;
                    }
            }

            public override void DeserializeFromJson(JSONNode node)
            {
                base.DeserializeFromJson(node);
                // Any exception in this block is swallowed, so fields read before the failure keep
                // their new values and later ones keep their old ones.
                try
                {
                    // Items read from JSON are appended, so entries already in the list stay ahead
                    // of them.
                    if (this.items == null)
                                    {
                                        this.items = new System.Collections.Generic.List<PortfolioItemSerializer>();
                                    }
                                    var itemsJson = node["items"];
                                    for (var i = 0; i < itemsJson.Count; i++)
                                    {
                                        var subValue = new PortfolioItemSerializer();
                                        subValue.DeserializeFromJson(itemsJson[i]);
                                        this.items.Add(subValue);
                                    }
                    this.scroll = node["scroll"].AsFloat;
                    this.voiceTxt = node["voiceTxt"].Value;
                }
                catch (Exception)
                {
                }
            }
            
            protected override void SerializeDataToBytes(Port.ByteSerializer bs)
            {
                base.SerializeDataToBytes(bs);

                // Key 2 carries the item count as an int and then each item's own byte form in
                // list order; for example two items give key 2, the int 2, item one, item two.
                bs.WriteKey(2);
                        bs.Write(this.items.Count);
                        foreach (var subValue in this.items)
                        {
                            subValue.SerializeToBytes(bs);
                        }
                    bs.WriteKey(3);
                bs.Write(this.scroll);
                    bs.WriteKey(4);
                bs.Write(this.voiceTxt);
            }

            protected override void DeserializeDataFromBytes(byte key, Port.ByteSerializer bs)
            {
                switch (key)
                {
                   case 2:
                                // Reads the count written after key 2, then builds that many items
                                // in stream order and appends them to items.
                                var itemsCount = bs.ReadInt();
                                for (var i = 0; i < itemsCount; i++)
                                {
                                    var subValue = new PortfolioItemSerializer();
                                    subValue.DeserializeFromBytes(bs);
                                    items.Add(subValue);
                                }
                            break; 
                    case 3:
                this.scroll = bs.ReadFloat();
                                break;
                        case 4:
                            this.voiceTxt = bs.ReadString();
                            break;
                    default:
                        // Keys this class does not own are passed up unchanged, so the base fields
                        // still load when they are mixed with these in the stream.
                        base.DeserializeDataFromBytes(key, bs);
                        break;
                }
            }
        }
}
