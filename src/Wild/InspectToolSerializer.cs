/*
 * Extends ToolHeadSerializer with a highlight flag, the floats rayWidth and rayZEnd, a selectedId
 * string and a showRaycast flag. Each hook handles the base class data first and then these five
 * fields: in JSON under their names, and in binary under keys 3 to 7. When reading bytes, keys
 * this class does not handle fall through to the base hook.
 */
using System;
using Port;
using SimpleJSON;

namespace Wild
{
    public class InspectToolSerializer : ToolHeadSerializer
    {
        public bool highlight;
        public float rayWidth;
        public float rayZEnd;
        public string selectedId;
        public bool showRaycast;
        public const string ClassType = "Ins";

        public override string Type()
        {
            return ClassType;
        }

        protected override void SerializeDataToJson(JSONNode node)
        {
            base.SerializeDataToJson(node);

            node["highlight"].AsInt = highlight ? 1 : 0;
            node["rayWidth"].AsFloat = rayWidth;
            node["rayZEnd"].AsFloat = rayZEnd;
            // selectedId is left out of the JSON when null or empty, but binary key 6 always
            // writes it.
            if (!string.IsNullOrEmpty(selectedId)) node["selectedId"] = selectedId;
            node["showRaycast"].AsInt = showRaycast ? 1 : 0;
        }

        public override void DeserializeFromJson(JSONNode node)
        {
            base.DeserializeFromJson(node);

            try
            {
                // Reading starts after the base has read its own entries from the same node, so a
                // failure here leaves those base values in place.
                highlight = node["highlight"].AsInt > 0;
                rayWidth = node["rayWidth"].AsFloat;
                rayZEnd = node["rayZEnd"].AsFloat;
                selectedId = node["selectedId"].Value;
                showRaycast = node["showRaycast"].AsInt > 0;
            }
            catch (Exception)
            {
            }
        }

        protected override void SerializeDataToBytes(ByteSerializer bs)
        {
            base.SerializeDataToBytes(bs);

            bs.WriteKey((byte) 3);
            bs.Write(highlight);
            bs.WriteKey((byte) 4);
            bs.Write(rayWidth);
            bs.WriteKey((byte) 5);
            bs.Write(rayZEnd);
            bs.WriteKey((byte) 6);
            bs.Write(selectedId);
            bs.WriteKey((byte) 7);
            bs.Write(showRaycast);
        }

        protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 3:
                    highlight = bs.ReadBool();
                    break;
                case 4:
                    rayWidth = bs.ReadFloat();
                    break;
                case 5:
                    rayZEnd = bs.ReadFloat();
                    break;
                case 6:
                    selectedId = bs.ReadString();
                    break;
                case 7:
                    showRaycast = bs.ReadBool();
                    break;
                // Keys other than 3 to 7 are passed to ToolHeadSerializer to read.
                default:
                    base.DeserializeDataFromBytes(key, bs);
                    break;
            }
        }
    }
}
