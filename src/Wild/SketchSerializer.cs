/*
 * Holds two ints, colorindex and mode, and moves them through JSON (Flatten, SerializeToJson and
 * their inverses) or through a keyed byte stream. The public entry points call protected virtual
 * hooks. A subclass adds fields by overriding those hooks and calling base, and SerializeToBytes
 * writes one end key after all the hooks have run.
 */
#pragma warning disable 1591

using SimpleJSON;
using System;
using Port;

namespace Wild
{
    public class SketchSerializer : ISerializer, IBinarySerializer
    {
        public int colorindex;
        public int mode;
        
        public const string ClassType = "SKS";
        public virtual string Type()
        {
            return SketchSerializer.ClassType;
        }
        public string Flatten(IKeyFilter filter = null)
        {
            return (SerializeToJson(filter)).ToString();
        }

        public void Unflatten(string data)
        {
            // Any parse or read exception is swallowed, which leaves the fields as they were or
            // only partly updated.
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
            // The JSON member names here must match the ones DeserializeFromJson reads.
            node["colorindex"].AsInt = this.colorindex;
            node["mode"].AsInt = this.mode;
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                this.colorindex = node["colorindex"].AsInt;
                this.mode = node["mode"].AsInt;
            }
            catch (Exception e)
            {
            }
        }
        
        public void SerializeToBytes(ByteSerializer bs)
        {
            this.SerializeDataToBytes(bs);
            // The end key is written once, after every subclass hook has run, and it marks where
            // the reading loop stops.
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            // Keys 1 and 2 identify the two fields on the wire, and DeserializeDataFromBytes
            // switches on the same numbers.
            bs.WriteKey(1);
            bs.Write(this.colorindex);
            bs.WriteKey(2);
            bs.Write(this.mode);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key = 0;
            // Reads key after key until it reaches the end key. Each key is handed to the virtual
            // per-key handler, which consumes that key's value.
            while ((key = bs.ReadKey()) != bs.EndKey)
            {
                this.DeserializeDataFromBytes(key, bs);
            }
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 1:
                {
                    this.colorindex = bs.ReadInt();
                    break;
                }
                case 2:
                {
                    this.mode = bs.ReadInt();
                    break;
                }
            }
        }
    }
}
