/*
 * Extends ToolHeadSerializer with a cursor direction and position, a cursor scale, an integer
 * packedFlags, a ray distance and a readout string, and converts them to and from JSON and bytes
 * after the base's own data. Vectors go through the Serializer helpers in both formats. The byte
 * stream uses keys 3 to 8 and passes any other key to the base reader. Obsolete-member warnings
 * 612 and 618 are turned off around the class.
 */
using Port;
using SimpleJSON;
using System;
using UnityEngine;
using Wild;
namespace Wild
{
    #pragma warning disable 612, 618
    public class MeasureToolSerializer : ToolHeadSerializer
    {
        
        public Vector3 cursorDir;
        
        public Vector3 cursorPos;
        
        public float cursorScale;
        
        public int packedFlags;
        
        public float rayDist;
        
        public string readout;

        public const string ClassType = "Mts";

        public override string Type()
        {
            return ClassType;
        }
        
        protected override void SerializeDataToJson(JSONNode node)
        {
            // Base data goes into the same node first, so a key shared with the base would end up
            // with this class's value.
            base.SerializeDataToJson(node);
            // The JSON shape of each Vector3 is set by Serializer.JsonFrom and read back by
            // Serializer.Vector3FromJson.
            node["cursorDir"] = Serializer.JsonFrom(this.cursorDir);
            node["cursorPos"] = Serializer.JsonFrom(this.cursorPos);
            node["cursorScale"].AsFloat = this.cursorScale;
            // Copied as one int; this class neither sets nor reads individual bits.
            node["packedFlags"].AsInt = this.packedFlags;
            node["rayDist"].AsFloat = this.rayDist;
            // A null or empty readout adds no key.
            if (!string.IsNullOrEmpty(this.readout))
            {
                node["readout"] = this.readout;
            }
        }
        
        public override void DeserializeFromJson(JSONNode node)
        {
            base.DeserializeFromJson(node);
            // This class's reads are caught together. A failure stops at that field, while the
            // base read above sits outside this try.
            try
            {
                this.cursorDir = Serializer.Vector3FromJson(node["cursorDir"]);
                this.cursorPos = Serializer.Vector3FromJson(node["cursorPos"]);
                this.cursorScale = node["cursorScale"].AsFloat;
                this.packedFlags = node["packedFlags"].AsInt;
                this.rayDist = node["rayDist"].AsFloat;
                this.readout = node["readout"].Value;
            }
            catch (System.Exception)
            {
            }
        }
        
        protected override void SerializeDataToBytes(global::Port.ByteSerializer bs)
        {
            base.SerializeDataToBytes(bs);
            // Keys 3 to 8 must match the cases in DeserializeDataFromBytes, with the same value
            // types in the same form.
            bs.WriteKey(3);
            Serializer.Vector3ToBytes(this.cursorDir, bs);
            bs.WriteKey(4);
            Serializer.Vector3ToBytes(this.cursorPos, bs);
            bs.WriteKey(5);
            bs.Write(this.cursorScale);
            bs.WriteKey(6);
            bs.Write(this.packedFlags);
            bs.WriteKey(7);
            bs.Write(this.rayDist);
            bs.WriteKey(8);
            bs.Write(this.readout);
        }
        
        protected override void DeserializeDataFromBytes(byte key, global::Port.ByteSerializer bs)
        {
            switch (key)
            {
                case 3:
                    this.cursorDir = Serializer.Vector3FromBytes(bs);
                    break;
                case 4:
                    this.cursorPos = Serializer.Vector3FromBytes(bs);
                    break;
                case 5:
                    this.cursorScale = bs.ReadFloat();
                    break;
                case 6:
                    this.packedFlags = bs.ReadInt();
                    break;
                case 7:
                    this.rayDist = bs.ReadFloat();
                    break;
                case 8:
                    this.readout = bs.ReadString();
                    break;
                // Unmatched keys go to the base reader, so the base's own fields are restored from
                // the same stream.
                default:
                    base.DeserializeDataFromBytes(key, bs);
                    break;
            }
        }
    }
    #pragma warning restore 612, 618
}
