/*
 * Reads and writes an AR tool's state to JSON and to a keyed byte stream, on top of the base tool
 * serializer: an optional nested laser serializer and an integer state. In JSON, the laser payload
 * sits under "laser" and its type name under "laser_t", so the matching subtype can be rebuilt on
 * load. In bytes, key 1 carries a null/not-null marker followed by the laser's type string and
 * payload, and key 2 carries the state. The base class is always handled first, and byte keys this
 * class does not know are passed back to it.
 */
using Port;
//using Port.Ext;
using UnityEngine;

namespace Wild
{
    public class ARToolSerializer : BaseToolSerializer
    {
        public LaserToolSerializer laser = new LaserToolSerializer();
        public int state;

        public const string ClassType = "Ar";
        public override string Type() { return ClassType; }

        protected override void SerializeDataToJson(SimpleJSON.JSONNode node)
        {
            base.SerializeDataToJson(node);

            if (laser != null)
            {
                node["laser"] = laser.SerializeToJson();
                node["laser_t"] = laser.Type();
			}
			// State is written outside the null check, so it is present whether or not a laser
			// exists.
			node["state"].AsInt = state;
        }

        public override void DeserializeFromJson(SimpleJSON.JSONNode node)
        {
            base.DeserializeFromJson(node);

            // Any exception while reading is swallowed, so fields read before the failure keep
            // their new values and the rest keep their old ones. For example, if the laser throws,
            // state is never read.
            try
            {
                var laserData = node["laser"];
                if (laserData == null)
                {
                    laser = null;
                }
                else
                {
                    string typeStr = node["laser_t"];
                    LaserToolSerializer laserSerial;
                    // A missing or empty "laser_t" falls back to a plain LaserToolSerializer
                    // instead of a typed lookup.
                    if (!string.IsNullOrEmpty(typeStr))
                    {
                        laserSerial = Api.CreateSerializer<LaserToolSerializer>(typeStr);
                    }
                    else
                    {
                        laserSerial = new LaserToolSerializer();
                    }

                    laserSerial.DeserializeFromJson(laserData);
                    laser = laserSerial;
				}
				state = node["state"].AsInt;

			}
            catch (System.Exception)
            {
            }
        }

        protected override void SerializeDataToBytes(ByteSerializer bs)
        {
            base.SerializeDataToBytes(bs);
            // Key 1 is followed by a marker key, 1 for null and 2 for not null, in the same layout
            // that DeserializeDataFromBytes reads back.
            bs.WriteKey(1);
            if (laser == null)
            {
                bs.WriteKey(1); // Null
            }
            else
            {
                bs.WriteKey(2); // Not Null
                bs.Write(laser.Type());
                laser.SerializeToBytes(bs);
            }
			bs.WriteKey(2);
			bs.Write(state);
		}

        protected override void DeserializeDataFromBytes(byte key, ByteSerializer bs)
        {
            switch (key)
            {
                case 1:
                    var nullCheckKey = bs.ReadKey();
                    if (nullCheckKey == 1)
                    {
                        laser = null;
                    }
                    else if (nullCheckKey == 2)
                    {
                        string typeStr = bs.ReadString();
                        // Unlike the JSON path, the byte path has no fallback when the type string
                        // is empty; it always goes through CreateSerializer.
                        laser = Api.CreateSerializer<LaserToolSerializer>(typeStr);
                        laser.DeserializeFromBytes(bs);
                    }
                    else
                    {
                        // Any marker other than 1 or 2 means the stream does not match the written
                        // layout, so reading stops with an exception.
                        throw new System.Exception("Unknown null/not null key");
                    }
                    break;
                case 2:
                    state = bs.ReadInt();
                    break;
			    // Keys other than 1 and 2 belong to the base serializer.
			    default:
                    base.DeserializeDataFromBytes(key, bs);
				break;
            }
        }
    }
}
