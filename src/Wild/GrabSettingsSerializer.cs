/*
 * Carries grab settings, two snapping integers and three boolean flags, and converts them to and
 * from JSON and a keyed byte stream. The public methods build the output through protected virtual
 * hooks. Reading dispatches each binary key to DeserializeDataFromBytes until the stream's end
 * key. The JSON names and binary keys 1 to 5 follow the same field order: axisalign, gridsnapping,
 * rotationsnapping, stayupright and surfacesnap.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
    public class GrabSettingsSerializer : ISerializer, IBinarySerializer
    {
        public bool axisalign;
        public int gridsnapping;
        public int rotationsnapping;
        public bool stayupright;
        public bool surfacesnap;
        /// <summary>
        /// The short tag reported by Type(), distinct from every other tag in these serializers.
        /// </summary>
        public const string ClassType = "GAS";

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
            // Starting from a freshly parsed empty object gives each call its own node, so
            // repeated calls never share output.
            JSONNode node = JSON.Parse("{}");
            SerializeDataToJson(node);

            return node;
        }

        protected virtual void SerializeDataToJson(JSONNode node)
        {
            node["axisalign"].AsInt = axisalign ? 1 : 0;
            node["gridsnapping"].AsInt = gridsnapping;
            node["rotationsnapping"].AsInt = rotationsnapping;
            node["stayupright"].AsInt = stayupright ? 1 : 0;
            node["surfacesnap"].AsInt = surfacesnap ? 1 : 0;
        }

        public virtual void DeserializeFromJson(JSONNode node)
        {
            try
            {
                // Any positive integer reads as true; zero or a negative one reads as false.
                axisalign = node["axisalign"].AsInt > 0;
                gridsnapping = node["gridsnapping"].AsInt;
                rotationsnapping = node["rotationsnapping"].AsInt;
                stayupright = node["stayupright"].AsInt > 0;
                surfacesnap = node["surfacesnap"].AsInt > 0;
            }
            catch (Exception)
            {
            }
        }

        public void SerializeToBytes(ByteSerializer bs)
        {
            SerializeDataToBytes(bs);
            // The end key is written after the hook, so any fields an override adds still come
            // before it; DeserializeFromBytes stops when it reads this key.
            bs.WriteEndKey();
        }

        protected virtual void SerializeDataToBytes(ByteSerializer bs)
        {
            bs.WriteKey((byte) 1);
            bs.Write(axisalign);
            bs.WriteKey((byte) 2);
            bs.Write(gridsnapping);
            bs.WriteKey((byte) 3);
            bs.Write(rotationsnapping);
            bs.WriteKey((byte) 4);
            bs.Write(stayupright);
            bs.WriteKey((byte) 5);
            bs.Write(surfacesnap);
        }

        public void DeserializeFromBytes(ByteSerializer bs)
        {
            byte key;
            while ((key = bs.ReadKey()) != bs.EndKey) DeserializeDataFromBytes(key, bs);
        }

        protected virtual void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            // Each case reads with the same type the matching write used, such as ReadBool for the
            // Write(bool) under key 1.
            switch (key)
            {
                case 1:
                    axisalign = bs.ReadBool();
                    break;
                case 2:
                    gridsnapping = bs.ReadInt();
                    break;
                case 3:
                    rotationsnapping = bs.ReadInt();
                    break;
                case 4:
                    stayupright = bs.ReadBool();
                    break;
                case 5:
                    surfacesnap = bs.ReadBool();
                    break;
            }
        }
    }
}
