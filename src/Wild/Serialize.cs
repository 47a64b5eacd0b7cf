/*
 * Static helpers that turn Unity Color, Quaternion, Vector2 and Vector3 values into SimpleJSON
 * arrays or runs of ByteSerializer floats, and back again. SketchToolSerializer, for example,
 * stores its vectors through them. For each type the writer and the reader share one fixed
 * component order, and that order is the whole format. Nothing names the components, so changing
 * the order on only one side silently moves values into the wrong components. The JSON readers
 * return a default value with every component zero when the node is null or too short, while the
 * byte readers read a fixed number of floats from the stream.
 */
using Port;
using SimpleJSON;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Wild
{
    public class Serializer
    {
        public static JSONNode JsonFrom(Color input)
        {
            // Parsing "[]" gives an empty array node, so each Add appends at the next index,
            // counting up from 0.
            var node = JSON.Parse("[]");
            // Color is stored as a, b, g, r, the reverse of the usual r, g, b, a. ColorFromJson
            // reads index 0 into a, so [1, 0, 0, 0.5] comes back as alpha 1 and red 0.5.
            node.Add(new JSONData(input.a));
            node.Add(new JSONData(input.b));
            node.Add(new JSONData(input.g));
            node.Add(new JSONData(input.r));
            return node;
        }

        public static Color ColorFromJson(JSONNode node)
        {
            var result = new Color();
            // At least four entries are needed and any extra entries are ignored. A three-entry
            // array returns an all-zero color rather than a partial one.
            if (node != null && node.Count >= 4)
            {
                result.a = node[0].AsFloat;
                result.b = node[1].AsFloat;
                result.g = node[2].AsFloat;
                result.r = node[3].AsFloat;
            }
            return result;
        }

        public static void ColorToBytes(Color input, ByteSerializer bs)
        {
            // Exactly four floats are written, with no key or count, so ColorFromBytes must read
            // the same four in the same a, b, g, r order.
            bs.Write(input.a);
            bs.Write(input.b);
            bs.Write(input.g);
            bs.Write(input.r);
        }

        public static Color ColorFromBytes(ByteSerializer bs)
        {
            // Object initializer assignments run in the order written, so the reads consume the
            // stream as a, b, g, r, matching ColorToBytes.
            return new Color
            {
                a = bs.ReadFloat(),
                b = bs.ReadFloat(),
                g = bs.ReadFloat(),
                r = bs.ReadFloat()
            };
        }

        public static JSONNode JsonFrom(Quaternion input)
        {
            var node = JSON.Parse("[]");
            // The order is w, x, y, z, with w first, unlike Unity's Quaternion constructor, which
            // takes x, y, z, w.
            node.Add(new JSONData(input.w));
            node.Add(new JSONData(input.x));
            node.Add(new JSONData(input.y));
            node.Add(new JSONData(input.z));
            return node;
        }

        public static Quaternion QuaternionFromJson(JSONNode node)
        {
            var result = new Quaternion();
            // Fewer than four entries leaves the default all-zero quaternion, not the identity
            // rotation.
            if (node != null && node.Count >= 4)
            {
                result.w = node[0].AsFloat;
                result.x = node[1].AsFloat;
                result.y = node[2].AsFloat;
                result.z = node[3].AsFloat;
            }
            return result;
        }

        public static void QuaternionToBytes(Quaternion input, ByteSerializer bs)
        {
            bs.Write(input.w);
            bs.Write(input.x);
            bs.Write(input.y);
            bs.Write(input.z);
        }

        public static Quaternion QuaternionFromBytes(ByteSerializer bs)
        {
            // The reads run in initializer order w, x, y, z and must mirror QuaternionToBytes.
            return new Quaternion
            {
                w = bs.ReadFloat(),
                x = bs.ReadFloat(),
                y = bs.ReadFloat(),
                z = bs.ReadFloat()
            };
        }

        public static JSONNode JsonFrom(Vector2 input)
        {
            var node = JSON.Parse("[]");
            node.Add(new JSONData(input.x));
            node.Add(new JSONData(input.y));
            return node;
        }

        public static Vector2 Vector2FromJson(JSONNode node)
        {
            var result = new Vector2();
            // A one-entry array such as [3] yields (0, 0), because both entries are required.
            if (node != null && node.Count >= 2)
            {
                result.x = node[0].AsFloat;
                result.y = node[1].AsFloat;
            }
            return result;
        }

        public static void Vector2ToBytes(Vector2 input, ByteSerializer bs)
        {
            bs.Write(input.x);
            bs.Write(input.y);
        }

        public static Vector2 Vector2FromBytes(ByteSerializer bs)
        {
            return new Vector2
            {
                x = bs.ReadFloat(),
                y = bs.ReadFloat()
            };
        }

        public static JSONNode JsonFrom(Vector3 input)
        {
            var node = JSON.Parse("[]");
            node.Add(new JSONData(input.x));
            node.Add(new JSONData(input.y));
            node.Add(new JSONData(input.z));
            return node;   
        }

        public static Vector3 Vector3FromJson(JSONNode node)
        {
            var result = new Vector3();
            // A two-entry array such as [1, 2] yields (0, 0, 0), not (1, 2, 0), because the check
            // requires all three entries.
            if (node != null && node.Count >= 3)
            {
                result.x = node[0].AsFloat;
                result.y = node[1].AsFloat;
                result.z = node[2].AsFloat;
            }
            return result;
        }

        public static void Vector3ToBytes(Vector3 input, ByteSerializer bs)
        {
            bs.Write(input.x);
            bs.Write(input.y);
            bs.Write(input.z);
        }

        public static Vector3 Vector3FromBytes(ByteSerializer bs)
        {
            // Reads x, y, z in order to match Vector3ToBytes, which SketchToolSerializer calls
            // once after each of its vector keys.
            return new Vector3
            {
                x = bs.ReadFloat(),
                y = bs.ReadFloat(),
                z = bs.ReadFloat()
            };
        }
    }
}
