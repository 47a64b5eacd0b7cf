/*
 * Carries an item spawn record: a delete flag, an integer id and type, an object id string and a
 * nested TransformSerializer. It converts the record to and from JSON and a keyed byte stream. The
 * nested transform is written with its own type tag, so the reader can build the matching class
 * through Api.CreateSerializer before filling it. In binary form the transform sits under key 4
 * behind a marker byte, 1 for null and 2 for present, and present data carries its own end key
 * inside this object's stream.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
    public class ItemSpawnSerializer : ISerializer, IBinarySerializer
    {
        public bool delete;
        public int id;
        public string objectId;
        /// <summary>
        /// Starts as a new instance, so both writers include a transform unless a caller or a read
        /// sets it to null.
        /// </summary>
        public TransformSerializer transform = new TransformSerializer();
        public int type;
        public const string ClassType = "It";

        public virtual string Type()
        {
            return ClassType;
        }

        public string Flatten(IKeyFilter filter = null)
        {
            return SerializeToJson(filter).ToString();
        }

        public void Unflatten(string data)
        {
            try
            {
                JSONNode node = JSON.Parse(data);
                DeserializeFromJson(node);
            }
            catch (Exception)
            {
            }
        }

        public JSONNode SerializeToJson(IKeyFilter filter = null)
        {
            JSONNode node = JSON.Parse("{}");
            SerializeDataToJson(node);

            return node;
        }

        protected virtual void SerializeDataToJson(JSONNode node)
        {
            node["delete"].AsInt = delete ? 1 : 0;
            node["id"].AsInt = id;
            if (!string.IsNullOrEmpty(objectId)) node["objectId"] = objectId;
            if (transform != null)
            {
                node["transform"] = transform.SerializeToJson();
                // transform_t is read back in DeserializeFromJson to choose the class; without it
                // the reader falls back to a plain TransformSerializer.
                node["transform_t"] = transform.Type();
            }

            node["type"].AsInt = type;
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                delete = node["delete"].AsInt > 0;
                id = node["id"].AsInt;
                objectId = node["objectId"].Value;
                // A transform entry that compares equal to null clears the field, which matches
                // the writer leaving out a null transform.
                if (node["transform"] == null)
                {
                    transform = null;
                }
                else
                {
                    string t = node["transform_t"];
                    TransformSerializer t2 = !string.IsNullOrEmpty(t)
                        ? Api.CreateSerializer<TransformSerializer>(t)
                        : new TransformSerializer();
                    t2.DeserializeFromJson(node["transform"]);
                    transform = t2;
                }

                type = node["type"].AsInt;
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey((byte) 1);
            bs.Write(delete);
            bs.WriteKey((byte) 2);
            bs.Write(id);
            bs.WriteKey((byte) 3);
            bs.Write(objectId);
            bs.WriteKey((byte) 4);
            if (transform == null)
            {
                bs.WriteKey((byte) 1);
            }
            else
            {
                // The type string must come before the nested bytes because the reader needs it to
                // create the object that will consume them.
                bs.WriteKey((byte) 2);
                bs.Write(transform.Type());
                // The nested call ends with its own end key. That key is consumed by the
                // transform's own read loop, so the outer loop does not stop on it.
                transform.SerializeToBytes(bs);
            }

            bs.WriteKey((byte) 5);
            bs.Write(type);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey) DeserializeDataFromBytes(key, bs);
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            byte b = 0;
            switch (key)
            {
                case 1:
                    delete = bs.ReadBool();
                    break;
                case 2:
                    id = bs.ReadInt();
                    break;
                case 3:
                    objectId = bs.ReadString();
                    break;
                case 4:
                    b = bs.ReadKey();
                    if (b == 1)
                    {
                        transform = null;
                    }
                    else
                    {
                        // Any other marker throws, and because DeserializeFromBytes has no catch,
                        // the exception reaches its caller.
                        if (b != 2) throw new Exception("Unknown null/not null key");
                        transform = Api.CreateSerializer<TransformSerializer>(bs.ReadString());
                        transform.DeserializeFromBytes(bs);
                    }

                    break;
                case 5:
                    type = bs.ReadInt();
                    break;
            }
        }
    }
}
