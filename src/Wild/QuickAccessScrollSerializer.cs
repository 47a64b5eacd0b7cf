/*
 * Reuses the portfolio scroll format unchanged: every override only calls its base, so the JSON
 * and byte keys match PortfolioScrollSerializer and only the type code "Qas" sets it apart.
 */
using System;
using SimpleJSON;

namespace Wild
{
    public class QuickAccessScrollSerializer : PortfolioScrollSerializer
    {

        public const string ClassType = "Qas";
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

        protected override void SerializeDataToBytes(Port.ByteSerializer bs)
        {
            base.SerializeDataToBytes(bs);
        }

        protected override void DeserializeDataFromBytes(byte key, Port.ByteSerializer bs)
        {
            base.DeserializeDataFromBytes(key, bs);
        }
    }
}
