// Stand-in for UnityGLTF's GLTF namespace: GLTFParser (reads .gltf JSON and binary .glb files, finds the
// .glb's BIN chunk), AttributeAccessor with its decoded NumericArray, and GLTFHelpers.BuildMeshAttributes,
// which decodes the accessors of a primitive from their buffer (component types, normalisation, strides).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GLTF.Math;
using GLTF.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GLTF
{
    public class GLTFHeaderInvalidException : Exception { public GLTFHeaderInvalidException(string message) : base(message) { } }
    public class GLTFParseException : Exception { public GLTFParseException(string message) : base(message) { } }

    public static class GLTFParser
    {
        const uint Magic = 0x46546C67, ChunkJson = 0x4E4F534A, ChunkBin = 0x004E4942;

        static uint ReadUInt(Stream s)
        {
            var b = new byte[4];
            if (s.Read(b, 0, 4) != 4) throw new GLTFHeaderInvalidException("Unexpected end of file");
            return BitConverter.ToUInt32(b, 0);
        }

        static bool IsGlb(Stream stream, long start)
        {
            stream.Position = start;
            var b = new byte[4];
            var n = stream.Read(b, 0, 4);
            stream.Position = start;
            return n == 4 && BitConverter.ToUInt32(b, 0) == Magic;
        }

        /// <summary>
        /// This stub returns the parsed root, whereas UnityGLTF's GLTFParser.ParseJson returns
        /// nothing and hands the root back through an out parameter.
        /// </summary>
        public static GLTFRoot ParseJson(Stream stream, long startPosition = 0)
        {
            string json;
            if (IsGlb(stream, startPosition))
            {
                stream.Position = startPosition + 4;
                var version = ReadUInt(stream);
                if (version != 2) throw new GLTFHeaderInvalidException("Unsupported glb version " + version);
                ReadUInt(stream); // total length
                var length = ReadUInt(stream);
                if (ReadUInt(stream) != ChunkJson) throw new GLTFHeaderInvalidException("First chunk must be of type JSON");
                var bytes = new byte[length];
                if (stream.Read(bytes, 0, (int)length) != length) throw new GLTFHeaderInvalidException("Unexpected end of file");
                json = Encoding.UTF8.GetString(bytes);
            }
            else
            {
                stream.Position = startPosition;
                using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true)) json = reader.ReadToEnd();
            }
            JObject o;
            try { o = JObject.Parse(json); }
            catch (JsonException e) { throw new GLTFParseException("Invalid glTF JSON: " + e.Message); }
            return GLTFRoot.Deserialize(o);
        }

        // puts the stream at the start of the data of the binaryChunkIndex-th BIN chunk of a .glb
        public static void SeekToBinaryChunk(Stream stream, int binaryChunkIndex, long startPosition = 0)
        {
            if (!IsGlb(stream, startPosition)) throw new GLTFHeaderInvalidException("Not a glb file");
            stream.Position = startPosition + 12;
            var total = stream.Length;
            var found = -1;
            while (stream.Position + 8 <= total)
            {
                var length = ReadUInt(stream);
                var type = ReadUInt(stream);
                if (type == ChunkBin && ++found == binaryChunkIndex) return;
                stream.Position += length;
            }
            throw new GLTFHeaderInvalidException("No binary chunk " + binaryChunkIndex);
        }
    }

    // the decoded values of an accessor, seen as the kind of data its attribute holds
    public class NumericArray
    {
        public uint[] AsUInts;
        public float[] AsFloats;
        public Vector2[] AsVec2s;
        public Vector3[] AsVec3s;
        public Vector4[] AsVec4s;
        public Color[] AsColors;
        public Vector2[] AsTexcoords { get => AsVec2s; set => AsVec2s = value; }
        public Vector3[] AsVertices { get => AsVec3s; set => AsVec3s = value; }
        public Vector3[] AsNormals { get => AsVec3s; set => AsVec3s = value; }
        public Vector4[] AsTangents { get => AsVec4s; set => AsVec4s = value; }
    }

    public class AttributeAccessor
    {
        public AccessorId AccessorId;
        public NumericArray AccessorContent;
        public Stream Stream;
        public long Offset;
    }

    public static class GLTFHelpers
    {
        public static void BuildMeshAttributes(ref Dictionary<string, AttributeAccessor> attributes)
        {
            foreach (var kv in attributes)
            {
                var a = kv.Value;
                var acc = a.AccessorId.Value;
                var values = ReadComponents(a, acc);
                var width = Accessor.ComponentCount(acc.Type);
                var content = new NumericArray();
                if (kv.Key == SemanticProperties.INDICES) content.AsUInts = ToUInts(values);
                else if (kv.Key.StartsWith("COLOR_")) content.AsColors = ToColors(values, width);
                else if (width == 1) { content.AsFloats = Array.ConvertAll(values, d => (float)d); content.AsUInts = ToUInts(values); }
                else if (width == 2) content.AsVec2s = ToVec2(values);
                else if (width == 3) content.AsVec3s = ToVec3(values);
                else if (width == 4) content.AsVec4s = ToVec4(values);
                else content.AsFloats = Array.ConvertAll(values, d => (float)d);
                a.AccessorContent = content;
            }
        }

        // all components of the accessor (normalised integers scaled to 0..1 / -1..1); doubles keep 32-bit indices exact
        static double[] ReadComponents(AttributeAccessor a, Accessor acc)
        {
            var width = Accessor.ComponentCount(acc.Type);
            var size = Accessor.ComponentSize(acc.ComponentType);
            var result = new double[acc.Count * width];
            if (acc.BufferView == null) return result; // no data: all zeros
            var view = acc.BufferView.Value;
            var stride = view.ByteStride > 0 ? view.ByteStride : width * size;
            var start = a.Offset + view.ByteOffset + acc.ByteOffset;
            var span = acc.Count == 0 ? 0 : (acc.Count - 1) * stride + width * size;
            var bytes = new byte[span];
            a.Stream.Position = start;
            for (var read = 0; read < span;)
            {
                var n = a.Stream.Read(bytes, read, span - read);
                if (n <= 0) throw new GLTFParseException("Accessor " + a.AccessorId.Id + " runs past the end of its buffer");
                read += n;
            }
            var norm = acc.Normalized;
            for (var i = 0; i < acc.Count; i++)
                for (var c = 0; c < width; c++)
                {
                    var p = i * stride + c * size;
                    result[i * width + c] = acc.ComponentType switch
                    {
                        GLTFComponentType.Float => (double)BitConverter.ToSingle(bytes, p),
                        GLTFComponentType.UnsignedInt => BitConverter.ToUInt32(bytes, p),
                        GLTFComponentType.UnsignedShort => norm ? BitConverter.ToUInt16(bytes, p) / 65535f : BitConverter.ToUInt16(bytes, p),
                        GLTFComponentType.Short => norm ? System.Math.Max(BitConverter.ToInt16(bytes, p) / 32767f, -1f) : BitConverter.ToInt16(bytes, p),
                        GLTFComponentType.UnsignedByte => norm ? bytes[p] / 255f : bytes[p],
                        GLTFComponentType.Byte => norm ? System.Math.Max((sbyte)bytes[p] / 127f, -1f) : (sbyte)bytes[p],
                        _ => throw new GLTFParseException("Unknown component type " + acc.ComponentType),
                    };
                }
            return result;
        }

        static uint[] ToUInts(double[] v) { var r = new uint[v.Length]; for (var i = 0; i < v.Length; i++) r[i] = (uint)v[i]; return r; }
        static Vector2[] ToVec2(double[] v) { var r = new Vector2[v.Length / 2]; for (var i = 0; i < r.Length; i++) r[i] = new Vector2((float)v[2 * i], (float)v[2 * i + 1]); return r; }
        static Vector3[] ToVec3(double[] v) { var r = new Vector3[v.Length / 3]; for (var i = 0; i < r.Length; i++) r[i] = new Vector3((float)v[3 * i], (float)v[3 * i + 1], (float)v[3 * i + 2]); return r; }
        static Vector4[] ToVec4(double[] v) { var r = new Vector4[v.Length / 4]; for (var i = 0; i < r.Length; i++) r[i] = new Vector4((float)v[4 * i], (float)v[4 * i + 1], (float)v[4 * i + 2], (float)v[4 * i + 3]); return r; }
        static Color[] ToColors(double[] v, int width)
        {
            var r = new Color[v.Length / width];
            for (var i = 0; i < r.Length; i++) r[i] = new Color((float)v[width * i], (float)v[width * i + 1], (float)v[width * i + 2], width == 4 ? (float)v[width * i + 3] : 1f);
            return r;
        }
    }
}
