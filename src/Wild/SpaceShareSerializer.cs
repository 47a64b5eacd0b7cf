/*
 * Carries a slot id, a user id and a nested TransformSerializer, and writes them as JSON or as a
 * keyed byte record. The nested transform is stored together with its Type() string and rebuilt on
 * read through Api.CreateSerializer. In bytes, the transform is preceded by a marker that says
 * whether one is present. As in the other serializers, the public entry points call protected
 * virtual hooks, and the byte record ends with one end key.
 */
#pragma warning disable 1591

using SimpleJSON;
using System;
using Port;

namespace Wild
{
    public class SpaceShareSerializer : ISerializer, IBinarySerializer
    {
        public int slotId;
        /// <summary>
        /// The field starts as an empty instance, so a fresh object writes a transform unless the
        /// field is set to null.
        /// </summary>
        public TransformSerializer transform = new TransformSerializer();
        public string userId;
		public const string ClassType = "Sp";
        public virtual string Type()
        {
            return SpaceShareSerializer.ClassType;
        }
        public string Flatten(IKeyFilter filter = null)
        {
            return (SerializeToJson(filter)).ToString();
        }

        public void Unflatten(string data)
        {
            try
            {
                DeserializeFromJson(JSON.Parse(data));
            }
            catch (Exception e)
            {
            }
        }
        public JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            JSONNode node = JSON.Parse("{}");
            
            this.SerializeDataToJson(node);
            
            return node;
        }
        
        protected virtual void SerializeDataToJson(JSONNode node)
        {
            node["slotId"].AsInt = this.slotId;
            if (this.transform != null)
            {
                node["transform"] = this.transform.SerializeToJson();
                // The "transform_t" type string is what the reader passes to Api.CreateSerializer
                // to build the nested serializer.
                node["transform_t"] = this.transform.Type();
            }
            
            // A null or empty userId is left out of the JSON.
            if(!string.IsNullOrEmpty(this.userId))
            {
                node["userId"] = this.userId;
            }
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                this.slotId = node["slotId"].AsInt;
                // If "transform" is absent, the field becomes null even though a fresh object
                // starts with an instance.
                if (node["transform"] != null)
                {
                    string t = node["transform_t"];
                    TransformSerializer serial = null;
                    if(!string.IsNullOrEmpty(t))
                    {
                        serial = Api.CreateSerializer<TransformSerializer>(t);
                    }
                    else
                    {
                        // JSON that has "transform" but no "transform_t" still loads, as a plain
                        // TransformSerializer.
                        serial = new TransformSerializer();
                    }
                    serial.DeserializeFromJson(node["transform"]);
                    this.transform = serial;
                }
                else
                {
                    this.transform = null;
                }
                
                this.userId = node["userId"].Value;
            }
            catch (Exception e)
            {
            }
        }
        
        public void SerializeToBytes(ByteSerializer bs)
        {
            this.SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey(1);
            bs.Write(this.slotId);
            bs.WriteKey(2);
            // Key 2 is followed by a marker key: 1 means no transform follows, and 2 means a type
            // string follows, then the transform's own record, which ends with its own end key.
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
            
            bs.WriteKey(3);
            bs.Write(this.userId);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key = 0;
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                this.DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            byte check = 0;
            switch (key)
            {
                case 1:
                {
                    this.slotId = bs.ReadInt();
                    break;
                }
                case 2:
                {
                    // The marker is read with ReadKey to match the WriteKey calls that wrote it.
                    check = bs.ReadKey();
                    if (check == 1)
                    {
                        this.transform = null;
                    }
                    else if (check == 2)
                    {
                        this.transform = Api.CreateSerializer<TransformSerializer>(bs.ReadString());
                        // The nested read stops at the transform's own end key. The loop in
                        // DeserializeFromBytes then resumes at the next key of this record, for
                        // example 3 for userId.
                        this.transform.DeserializeFromBytes(bs);
                    }
                    else
                    {
                        // Any other marker throws. Unlike the JSON path, nothing in this class
                        // catches the exception, so it reaches the caller of DeserializeFromBytes.
                        throw new Exception("Unknown null/not null key");
                    }
                    break;
                }
                case 3:
                {
                    this.userId = bs.ReadString();
                    break;
                }
            }
        }
    }
}
