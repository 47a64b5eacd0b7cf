/*
 * Adds a spaceName string to the portfolio scroll record. It is written after all scroll and base
 * fields in both formats and is tagged with the type code "Sh".
 */
using System;
using SimpleJSON;

namespace Wild
{
    public class PortfolioShareSerializer : PortfolioScrollSerializer
        {

            public const string ClassType = "Sh";
            public override string Type()
            {
                return ClassType;
            }
            
            public string spaceName;
        
            protected override void SerializeDataToJson(JSONNode node)
            {
                base.SerializeDataToJson(node);
                    // A null or empty spaceName is left out of the JSON, but the byte stream
                    // always carries it under key 5.
                    if(!string.IsNullOrEmpty(this.spaceName))
                    {
                        node["spaceName"] = this.spaceName;
                    }
            }

            public override void DeserializeFromJson(JSONNode node)
            {
                base.DeserializeFromJson(node);
                try
                {
                    // Runs after the scroll fields have loaded; if it fails, they stay as read.
                    this.spaceName = node["spaceName"].Value;
                }
                catch (Exception)
                {
                }
            }
            
            protected override void SerializeDataToBytes(Port.ByteSerializer bs)
            {
                base.SerializeDataToBytes(bs);

                bs.WriteKey(5);
                bs.Write(this.spaceName);
            }

            protected override void DeserializeDataFromBytes(byte key, Port.ByteSerializer bs)
            {
                switch (key)
                {
                   // Key 5 is claimed here before other keys go to the scroll handler, so neither
                   // the scroll class nor its base may use 5.
                   case 5:
                            this.spaceName = bs.ReadString();
                            break;
                    default:
                        base.DeserializeDataFromBytes(key, bs);
                        break;
                }
            }
        }
}
