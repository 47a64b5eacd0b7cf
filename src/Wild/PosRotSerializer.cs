/*
 * Stores a position vector and a rotation quaternion. It converts them to and from SimpleJSON
 * under "position" and "rotation", and to and from a binary stream as keys 1 and 2 followed by an
 * end key, using the shared Serializer helpers for each value. Each format runs through a
 * protected virtual step that subclasses can extend.
 */
using System;
using SimpleJSON;

namespace Wild
{
    public class PosRotSerializer : Port.ISerializer, Port.IBinarySerializer
        {

            public const string ClassType = "Pr";
            public virtual string Type()
            {
                return ClassType;
            }
            
            public UnityEngine.Vector3 position;
                public UnityEngine.Quaternion rotation;
        

            public string Flatten(Port.IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        public void Unflatten(string data)
        {
            // Parse or read errors are caught and dropped, so the fields keep whatever values they
            // held when the exception was thrown.
            try
            {
                DeserializeFromJson(JSON.Parse(data));
            }
            catch (Exception)
            {
            }
        }

        public JSONNode SerializeToJson(Port.IKeyFilter filter = null)
        {
            // Starts from an empty JSON object that the virtual SerializeDataToJson fills.
            var node = JSONNode.Parse("{}");
            SerializeDataToJson(node);
            return node;
        }
            
            protected virtual void SerializeDataToJson(JSONNode node)
            {
                node["position"] = Serializer.JsonFrom(this.position);

                node["rotation"] = Serializer.JsonFrom(this.rotation);
                }

            public virtual void DeserializeFromJson(JSONNode node)
            {
                try
                {
                    this.position = Serializer.Vector3FromJson(node["position"]);

                    this.rotation = Serializer.QuaternionFromJson(node["rotation"]);
                }
                catch (Exception)
                {
                }
            }
            
            public void SerializeToBytes(Port.ByteSerializer bs)
            {
                // The end key after the two fields lets DeserializeFromBytes stop at the end of
                // this record when it sits inside a larger stream.
                SerializeDataToBytes(bs);
                bs.WriteEndKey();
            }

            protected virtual void SerializeDataToBytes(Port.ByteSerializer bs)
            {
                bs.WriteKey(1);
                Serializer.Vector3ToBytes(this.position, bs);

                    bs.WriteKey(2);
                Serializer.QuaternionToBytes(this.rotation, bs);
                }

            public void DeserializeFromBytes(Port.ByteSerializer bs)
            {
                byte key;
                // Loops until EndKey; keys other than 1 and 2 are passed over without reading any
                // bytes.
                while ((key = bs.ReadKey()) != bs.EndKey)
                {
                    DeserializeDataFromBytes(key, bs);
                }
            }

            protected virtual void DeserializeDataFromBytes(byte key, Port.ByteSerializer bs)
            {
                switch (key)
                {
                   case 1:
                this.position = Serializer.Vector3FromBytes(bs);
                                break;
                        case 2:
                this.rotation = Serializer.QuaternionFromBytes(bs);
                                break;
                }
            }
        }
}
