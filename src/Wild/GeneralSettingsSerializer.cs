/*
 * Carries five general settings fields and converts them to and from JSON and a keyed byte stream.
 * The public methods stay fixed and call the protected virtual hooks, so the field list lives only
 * in SerializeDataToJson, DeserializeFromJson, SerializeDataToBytes and DeserializeDataFromBytes.
 * Binary keys 1 to 5 map to handedness, showcm, showtt, units and version, in that order.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
    public class GeneralSettingsSerializer : ISerializer, IBinarySerializer
    {
        public int handedness;
        public bool showcm;
        public bool showtt;
        public int units;
        public string version;
        /// <summary>
        /// Type() returns this tag. Where a serializer is nested, as ItemSpawnSerializer does with
        /// its transform, the tag is stored beside the data so Api.CreateSerializer can rebuild the
        /// matching class.
        /// </summary>
        public const string ClassType = "GES";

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
            // Any exception from parsing or reading is caught and dropped. Fields set before the
            // failure keep their new values, and the rest keep their old ones.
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
            node["handedness"].AsInt = handedness;
            // Booleans go into JSON as 1 or 0 rather than true or false. DeserializeFromJson turns
            // them back with a greater-than-zero test, so 1 or 7 read as true and 0 or -1 as
            // false.
            node["showcm"].AsInt = showcm ? 1 : 0;
            node["showtt"].AsInt = showtt ? 1 : 0;
            node["units"].AsInt = units;
            // version is omitted from the JSON when null or empty, though the binary form always
            // writes key 5.
            if (!string.IsNullOrEmpty(version)) node["version"] = version;
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                handedness = node["handedness"].AsInt;
                showcm = node["showcm"].AsInt > 0;
                showtt = node["showtt"].AsInt > 0;
                units = node["units"].AsInt;
                version = node["version"].Value;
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
            bs.Write(handedness);
            bs.WriteKey((byte) 2);
            bs.Write(showcm);
            bs.WriteKey((byte) 3);
            bs.Write(showtt);
            bs.WriteKey((byte) 4);
            bs.Write(units);
            bs.WriteKey((byte) 5);
            bs.Write(version);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey) DeserializeDataFromBytes(key, bs);
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 1:
                    handedness = bs.ReadInt();
                    break;
                case 2:
                    showcm = bs.ReadBool();
                    break;
                case 3:
                    showtt = bs.ReadBool();
                    break;
                case 4:
                    units = bs.ReadInt();
                    break;
                case 5:
                    version = bs.ReadString();
                    break;
            }
        }
    }
}
