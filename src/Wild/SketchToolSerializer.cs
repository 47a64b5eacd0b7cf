/*
 * Extends ToolHeadSerializer with three Vector3 fields and a flag, and adds its data on top of the
 * base record in both formats. Each hook first lets the base write or read, then handles this
 * class's own JSON names or byte keys 3 to 6. The vectors go through the Serializer helpers,
 * either as three-element JSON arrays or as three raw floats after their key.
 */
#pragma warning disable 1591

using SimpleJSON;
using UnityEngine;
using System;
using Port;

namespace Wild
{
    public class SketchToolSerializer : ToolHeadSerializer
    {
        public Vector3 color;
        public Vector3 cursorNormal;
        public Vector3 cursorPos;
        public bool surfaceSketch;
        
        /// <summary>
        /// The new modifier hides ToolHeadSerializer's constant. The Type() override is what
        /// returns "St" for this class, even when it is called through a base reference.
        /// </summary>
        public new const string ClassType = "St";
        public override string Type()
        {
            return SketchToolSerializer.ClassType;
        }
        protected override void SerializeDataToJson(JSONNode node)
        {
            base.SerializeDataToJson(node);
            node["color"] = Serializer.JsonFrom(this.color);
            node["cursorNormal"] = Serializer.JsonFrom(this.cursorNormal);
            node["cursorPos"] = Serializer.JsonFrom(this.cursorPos);
            // The flag is stored as 1 or 0, and any value above 0 reads back as true.
            node["surfaceSketch"].AsInt = this.surfaceSketch ? 1 : 0;
        }

        public override void DeserializeFromJson(JSONNode node)
        {
            // Base fields are read outside this try block. If an exception is thrown inside the
            // try, the fields after the failing one keep their earlier values.
            base.DeserializeFromJson(node);
            try
            {
                this.color = Serializer.Vector3FromJson(node["color"]);
                this.cursorNormal = Serializer.Vector3FromJson(node["cursorNormal"]);
                this.cursorPos = Serializer.Vector3FromJson(node["cursorPos"]);
                this.surfaceSketch = (node["surfaceSketch"].AsInt > 0);
            }
            catch (Exception e)
            {
            }
        }
        
        protected override void SerializeDataToBytes(ByteSerializer bs)
        {
            base.SerializeDataToBytes(bs);
            // Key 3 comes after whatever the base wrote and before the end key that
            // SerializeToBytes appends.
            bs.WriteKey(3);
            Serializer.Vector3ToBytes(this.color, bs);
            bs.WriteKey(4);
            Serializer.Vector3ToBytes(this.cursorNormal, bs);
            bs.WriteKey(5);
            Serializer.Vector3ToBytes(this.cursorPos, bs);
            bs.WriteKey(6);
            bs.Write(this.surfaceSketch);
        }

        protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 3:
                {
                    this.color = Serializer.Vector3FromBytes(bs);
                    break;
                }
                case 4:
                {
                    this.cursorNormal = Serializer.Vector3FromBytes(bs);
                    break;
                }
                case 5:
                {
                    this.cursorPos = Serializer.Vector3FromBytes(bs);
                    break;
                }
                case 6:
                {
                    this.surfaceSketch = bs.ReadBool();
                    break;
                }
                // Keys 3 to 6 belong to this class and every other key goes to the base handler,
                // so the two levels have to use different key numbers.
                default:
                {
                    base.DeserializeDataFromBytes(key, bs);
                    break;
                }
            }
        }
    }
}
