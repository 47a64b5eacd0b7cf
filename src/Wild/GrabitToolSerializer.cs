/*
 * Registers the tag "Gt" for a tool head that adds no data of its own. Every override calls only
 * the ToolHeadSerializer version, so its JSON and binary content are whatever that base class
 * writes and reads.
 */
using Port;
using SimpleJSON;

namespace Wild
{
    public class GrabitToolSerializer : ToolHeadSerializer
    {
        public const string ClassType = "Gt";

        public override string Type()
        {
            return ClassType;
        }

        protected override void SerializeDataToJson(JSONNode node)
        {
            base.SerializeDataToJson(node);
        }

        public override void DeserializeFromJson(JSONNode node)
        {
            base.DeserializeFromJson(node);
        }

        protected override void SerializeDataToBytes(ByteSerializer bs)
        {
            base.SerializeDataToBytes(bs);
        }

        protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            base.DeserializeDataFromBytes(key, bs);
        }
    }
}
