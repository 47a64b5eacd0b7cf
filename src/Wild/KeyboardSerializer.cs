/*
 * Carries keyboard state, the login and open flags plus a nested TransformSerializer, and converts
 * it to and from JSON and a keyed byte stream. The nested transform is written alongside its
 * Type() tag. The reader passes that tag to Api.CreateSerializer to build the right class before
 * filling it from JSON or bytes. Binary keys are 1 for login, 2 for open and 3 for the transform,
 * which is followed by a marker byte of 1 for null or 2 for present.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
    public class KeyboardSerializer : ISerializer, IBinarySerializer
    {
        public bool login;
        public bool open;
        public TransformSerializer transform = new TransformSerializer();
        public const string ClassType = "Ke";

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
            node["login"].AsInt = login ? 1 : 0;
            node["open"].AsInt = open ? 1 : 0;
            // A null transform writes neither entry, and DeserializeFromJson then sets the field
            // to null.
            if (transform != null)
            {
                node["transform"] = transform.SerializeToJson();
                node["transform_t"] = transform.Type();
            }
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                login = node["login"].AsInt > 0;
                open = node["open"].AsInt > 0;
                if (node["transform"] == null)
                {
                    transform = null;
                }
                else
                {
                    // With no stored tag, a plain TransformSerializer is used instead of calling
                    // Api.CreateSerializer.
                    string t = node["transform_t"];
                    TransformSerializer t2 = !string.IsNullOrEmpty(t)
                        ? Api.CreateSerializer<TransformSerializer>(t)
                        : new TransformSerializer();
                    t2.DeserializeFromJson(node["transform"]);
                    transform = t2;
                }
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
            bs.Write(login);
            bs.WriteKey((byte) 2);
            bs.Write(open);
            bs.WriteKey((byte) 3);
            if (transform == null)
            {
                bs.WriteKey((byte) 1);
                // Returning here relies on transform being the last field, since the end key is
                // written by SerializeToBytes after this method returns.
                return;
            }

            bs.WriteKey((byte) 2);
            // The tag goes first so the reader can create the object that consumes the nested
            // bytes, which end with that object's own end key.
            bs.Write(transform.Type());
            transform.SerializeToBytes(bs);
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
                    login = bs.ReadBool();
                    break;
                case 2:
                    open = bs.ReadBool();
                    break;
                case 3:
                    b = bs.ReadKey();
                    if (b == 1)
                    {
                        transform = null;
                        break;
                    }

                    // A marker other than 1 or 2 throws out of DeserializeFromBytes to its caller.
                    if (b != 2) throw new Exception("Unknown null/not null key");
                    transform = Api.CreateSerializer<TransformSerializer>(bs.ReadString());
                    transform.DeserializeFromBytes(bs);
                    break;
            }
        }
    }
}
