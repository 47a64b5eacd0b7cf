/*
 * Converts avatar customization state to and from JSON and a keyed binary stream: an open flag and
 * an optional uiVC object of type DynamicVCSerializer. Because uiVC may be null or a subclass,
 * both forms record whether it is present and what its type tag is. Reading rebuilds it through
 * Api.CreateSerializer before handing it the rest of its data.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Wild;
using Port;

namespace Wild
{
    /// <summary>
    /// Serializer class for AvatarCustomization.
    /// </summary>
    public class AvatarCustomizationSerializer : ISerializer, IBinarySerializer
    {
        /// <summary>
        /// Tag returned by Type() for this class.
        /// </summary>
        public const string ClassType = "AvCS";

        // ISerializer interface ///////////////////////////////////////////////////////////////////////////////////////
        public virtual string Type()
        {
            return ClassType;
        }

        /// <summary>
        /// Generate the string representation of the serializer.
        /// </summary>
        /// <returns>The serializer's string representation.</returns>
        public string Flatten(IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        /// <summary>
        /// Reconstruct the serializer from its string form.
        /// </summary>
        /// <param name="data">This serializer's string form.</param>
        public void Unflatten(string data)
        {
            // Parse failures are dropped without notice.
            try
            {
                DeserializeFromJson(SimpleJSON.JSON.Parse(data));
            }
            catch (Exception)
            {
            }
        }

        public SimpleJSON.JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            SimpleJSON.JSONNode node = SimpleJSON.JSONNode.Parse("{}");
            SerializeDataToJson(node);
            return node;
        }

        protected virtual void SerializeDataToJson(SimpleJSON.JSONNode node)
        {
            // The flag is stored as 1 or 0 and read back as true for any value above 0.
            node["open"].AsInt = (open ? 1 : 0);
            // A null uiVC is left out. Otherwise both its JSON and its type tag under "uiVC_t" are
            // written.
            if (uiVC != null)
            {
                node["uiVC"] = uiVC.SerializeToJson();
                node["uiVC_t"] = uiVC.Type();
            }
        }

        public virtual void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            try
            {
                open = node["open"].AsInt > 0;
                SimpleJSON.JSONNode oUiVC = node["uiVC"];
                // A node that compares equal to null means no uiVC was written, so the field is
                // set to null.
                if (oUiVC == null)
                {
                    uiVC = null;
                }
                else
                {
                    string nuiVCType = (string)node["uiVC_t"];
                    DynamicVCSerializer nuiVC;
                    // A missing or empty type tag falls back to a plain DynamicVCSerializer.
                    if (!String.IsNullOrEmpty(nuiVCType))
                    {
                        nuiVC = Api.CreateSerializer<DynamicVCSerializer>(nuiVCType);
                    }
                    else
                    {
                        nuiVC = new DynamicVCSerializer();
                    }
                    nuiVC.DeserializeFromJson(oUiVC);
                    uiVC = nuiVC;
                }
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            // The end key tells DeserializeFromBytes, or an enclosing reader, where this record
            // stops.
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey(0x1);
            bs.Write(open);
            // A marker follows key 0x2: 0x1 for null, or 0x2 followed by the type string and
            // uiVC's own terminated record.
            bs.WriteKey(0x2);
            if (uiVC == null)
            {
                bs.WriteKey(0x1);
            }
            else
            {
                bs.WriteKey(0x2);
                bs.Write(uiVC.Type());
                uiVC.SerializeToBytes(bs);
            }
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            // Reads key and value pairs until the end key.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            // Holds the marker that follows key 0x2.
            byte nullKey = 0x0;
            switch (key)
            {
                case 0x1:
                    open = bs.ReadBool();
                    break;
                case 0x2:
                    nullKey = bs.ReadKey();
                    if (nullKey == 0x1)
                    {
                        uiVC = null;
                    }
                    else if (nullKey == 0x2)
                    {
                        // The binary path has no fallback class; the stored type string always
                        // goes to Api.CreateSerializer.
                        uiVC = Api.CreateSerializer<DynamicVCSerializer>(bs.ReadString());
                        uiVC.DeserializeFromBytes(bs);
                    }
                    else
                    {
                        // Any other marker means the stream is out of step, so reading stops with
                        // an exception.
                        throw new Exception("Unknown null/not null key");
                    }
                    break;
            }
        }
        public bool open;
        /// <summary>
        /// Starts as a new instance, so a default object writes marker 0x2.
        /// </summary>
        public DynamicVCSerializer uiVC = new DynamicVCSerializer();
    }
}
