/*
 * Extends ToolHeadSerializer with a highlight flag and an optional VisibilityUISerializer, in both
 * JSON and the keyed binary format. Each override handles the base class's fields first and then
 * adds its own. Binary reading handles tags 3 and 4 and passes every other tag to the base.
 * Because visibilityData may be null or a derived type, both formats store its Type() tag beside
 * it so the reader can rebuild the right class.
 */
namespace Wild
{
    using SimpleJSON;
    using System;
    using UnityEngine;

    using Wild;
    using TMPro;

    public class VisibilityToolSerializer : ToolHeadSerializer
    {
        public VisibilityUISerializer visibilityData = new VisibilityUISerializer();
        public bool highlight = false;

        /// <summary>
        /// The new keyword hides the base class constant, and the overridden Type() returns this
        /// tag instead.
        /// </summary>
        public new const string ClassType = "Vts";

        public override string Type(){ return ClassType; }

        protected override void SerializeDataToJson(JSONNode node)
        {
            base.SerializeDataToJson(node);
            node["highlight"].AsInt = highlight ? 1 : 0;
            // When visibilityData is null, neither key is written; DeserializeFromJson then finds
            // no entry and sets the field to null.
            if(visibilityData != null)
            {
                node["visibilityData"] = visibilityData.SerializeToJson();
                node["visibilityData_t"] = visibilityData.Type();
            }
        }
        public override void DeserializeFromJson(JSONNode node)
        {
            base.DeserializeFromJson(node);
            try
            {
                highlight = node["highlight"].AsInt > 0;
                JSONNode visibilityData_jsonData = node["visibilityData"];
                if(visibilityData_jsonData == null)
                {
                    visibilityData = null;
                }
                else
                {
                    string visibilityData_type = (string)node["visibilityData_t"];
                    VisibilityUISerializer visibilityData_value;
                    // With no stored type tag the plain VisibilityUISerializer is used; otherwise
                    // Port.Api.CreateSerializer builds the class named by the tag.
                    if(!string.IsNullOrEmpty(visibilityData_type))
                    {
                        visibilityData_value = Port.Api.CreateSerializer<VisibilityUISerializer>(visibilityData_type);
                    }
                    else
                    {
                        visibilityData_value = new VisibilityUISerializer();
                    }
                    visibilityData_value.DeserializeFromJson(visibilityData_jsonData);
                    visibilityData = visibilityData_value;
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        protected override void SerializeDataToBytes(Port.ByteSerializer bs)
        {
            base.SerializeDataToBytes(bs);
            bs.WriteKey((byte)3);
            bs.Write(highlight);
            bs.WriteKey((byte)4);
            // Tag 4 is followed by a marker byte: 1 for null, or 2 followed by the type tag string
            // and then the object's own block with its end key.
            if(visibilityData == null)
            {
                bs.WriteKey((byte)1);
            }
            else
            {
                bs.WriteKey((byte)2);
                bs.Write(visibilityData.Type());
                visibilityData.SerializeToBytes(bs);
            }
        }
        protected override void DeserializeDataFromBytes(byte key, Port.ByteSerializer bs)
        {
            switch (key)
            {
                case 3:
                    highlight = bs.ReadBool();
                    break;
                case 4:
                {
                    byte visibilityData_key = bs.ReadKey();
                    if(visibilityData_key == 1)
                    {
                        visibilityData = null;
                    }
                    else if(visibilityData_key == 2)
                    {
                        visibilityData = Port.Api.CreateSerializer<VisibilityUISerializer>(bs.ReadString());
                        visibilityData.DeserializeFromBytes(bs);
                    }
                    else
                    {
                        // SerializeDataToBytes writes no marker other than 1 or 2, so any other
                        // value makes reading stop with an exception.
                        throw new System.Exception("Unknown null/not null key");
                    }
                    break;
                }
                default: 
                    // Every tag not handled here is passed to ToolHeadSerializer.
                    base.DeserializeDataFromBytes(key, bs);
                    break;
            }
        }
    }
}
