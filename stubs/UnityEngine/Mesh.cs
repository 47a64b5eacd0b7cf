// Stand-in for UnityEngine.Mesh (with BoneWeight, MeshTopology and the vertex layout types of UnityEngine.Rendering):
// real vertex/index storage per submesh, bounds and normals computed from the data; nothing is uploaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Holds mesh data in managed arrays: per-vertex channels must match the vertex count, each
    /// SubMesh keeps its own indices, topology and base vertex, and the triangles, bounds and
    /// normals are worked out from those lists. Arrays are cloned on the way in and out.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    [Serializable]
    public struct BoneWeight : IEquatable<BoneWeight>
    {
        public float weight0 { get; set; }
        public float weight1 { get; set; }
        public float weight2 { get; set; }
        public float weight3 { get; set; }
        public int boneIndex0 { get; set; }
        public int boneIndex1 { get; set; }
        public int boneIndex2 { get; set; }
        public int boneIndex3 { get; set; }
        public bool Equals(BoneWeight o) => weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3
            && boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3;
        public override bool Equals(object o) => o is BoneWeight b && Equals(b);
        public override int GetHashCode() => boneIndex0.GetHashCode() ^ weight0.GetHashCode();
    }

    public sealed class Mesh : Object
    {
        sealed class SubMesh { public int[] indices = Array.Empty<int>(); public MeshTopology topology; public int baseVertex; }

        Vector3[] verticesValue = Array.Empty<Vector3>();
        Vector3[] normalsValue = Array.Empty<Vector3>();
        Vector4[] tangentsValue = Array.Empty<Vector4>();
        Color[] colorsValue = Array.Empty<Color>();
        Vector4[][] uvValues = { Array.Empty<Vector4>(), Array.Empty<Vector4>(), Array.Empty<Vector4>(), Array.Empty<Vector4>(), Array.Empty<Vector4>(), Array.Empty<Vector4>(), Array.Empty<Vector4>(), Array.Empty<Vector4>() };
        int[] uvDimensions = { 2, 2, 2, 2, 2, 2, 2, 2 };
        List<SubMesh> subMeshes = new List<SubMesh> { new SubMesh() };
        BoneWeight[] boneWeightsValue = Array.Empty<BoneWeight>();

        public Mesh() { name = ""; }
        internal override Object Copy()
        {
            var m = (Mesh)base.Copy();
            m.uvValues = (Vector4[][])uvValues.Clone();
            m.uvDimensions = (int[])uvDimensions.Clone();
            m.subMeshes = subMeshes.Select(x => new SubMesh { indices = x.indices, topology = x.topology, baseVertex = x.baseVertex }).ToList();
            return m;
        }

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => verticesValue.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])verticesValue.Clone();
            set => verticesValue = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone();
        }
        public Vector3[] normals { get => (Vector3[])normalsValue.Clone(); set => normalsValue = Channel(value); }
        public Vector4[] tangents { get => (Vector4[])tangentsValue.Clone(); set => tangentsValue = Channel(value); }
        public Color[] colors { get => (Color[])colorsValue.Clone(); set => colorsValue = Channel(value); }
        public Color32[] colors32
        {
            get => colorsValue.Select(c => (Color32)c).ToArray();
            set => colorsValue = value == null ? Array.Empty<Color>() : value.Select(c => (Color)c).ToArray();
        }
        public Vector2[] uv { get => GetUV2(0); set => SetUV(0, value?.Select(v => (Vector4)v).ToArray(), 2); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV(1, value?.Select(v => (Vector4)v).ToArray(), 2); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV(2, value?.Select(v => (Vector4)v).ToArray(), 2); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV(3, value?.Select(v => (Vector4)v).ToArray(), 2); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])boneWeightsValue.Clone(); set => boneWeightsValue = Channel(value); }

        /// <summary>
        /// A non-empty array whose length differs from the vertex count throws here; Unity logs an
        /// error and leaves the channel as it was.
        /// </summary>
        T[] Channel<T>(T[] value)
        {
            if (value == null || value.Length == 0) return Array.Empty<T>();
            if (value.Length != verticesValue.Length)
                throw new ArgumentException($"Mesh.{typeof(T).Name}: the supplied array must have the same size as the vertex array ({value.Length} != {verticesValue.Length})");
            return (T[])value.Clone();
        }
        Vector2[] GetUV2(int channel) => uvValues[channel].Select(v => (Vector2)v).ToArray();
        void SetUV(int channel, Vector4[] value, int dimension) { uvValues[channel] = Channel(value); uvDimensions[channel] = dimension; }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new SubMesh());
            }
        }

        // all triangle submeshes, concatenated, with their base vertex added
        public int[] triangles
        {
            get => Enumerable.Range(0, subMeshes.Count).SelectMany(GetTriangles).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored and the UV dimensions are kept, whereas Unity resets the
        /// vertex layout to its default when it is false.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verticesValue = Array.Empty<Vector3>();
            normalsValue = Array.Empty<Vector3>();
            tangentsValue = Array.Empty<Vector4>();
            colorsValue = Array.Empty<Color>();
            for (var i = 0; i < uvValues.Length; i++) uvValues[i] = Array.Empty<Vector4>();
            boneWeightsValue = Array.Empty<BoneWeight>();
            subMeshes = new List<SubMesh> { new SubMesh() };
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices, int start, int length) => vertices = inVertices.GetRange(start, length).ToArray();
        public void SetVertices(Vector3[] inVertices, int start, int length) => vertices = Range(inVertices, start, length);
        public void SetNormals(Vector3[] inNormals, int start, int length) => normals = Range(inNormals, start, length);
        public void SetTangents(Vector4[] inTangents, int start, int length) => tangents = Range(inTangents, start, length);
        public void SetColors(Color32[] inColors, int start, int length) => colors32 = Range(inColors, start, length);
        public void SetUVs(int channel, Vector2[] uvs, int start, int length) => SetUVs(channel, Range(uvs, start, length));
        static T[] Range<T>(T[] a, int start, int length)
        {
            if (start < 0 || length < 0 || start + length > a.Length) throw new ArgumentOutOfRangeException(nameof(start), "Mesh data range is out of the array's bounds.");
            var r = new T[length];
            Array.Copy(a, start, r, 0, length);
            return r;
        }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs?.Select(v => (Vector4)v).ToArray(), 2);
        public void SetUVs(int channel, Vector2[] uvs) => SetUV(channel, uvs?.Select(v => (Vector4)v).ToArray(), 2);
        public void SetUVs(int channel, List<Vector3> uvs) => SetUV(channel, uvs?.Select(v => (Vector4)v).ToArray(), 3);
        public void SetUVs(int channel, Vector3[] uvs) => SetUV(channel, uvs?.Select(v => (Vector4)v).ToArray(), 3);
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV(channel, uvs?.ToArray(), 4);
        public void SetUVs(int channel, Vector4[] uvs) => SetUV(channel, uvs, 4);

        public void GetVertices(List<Vector3> result) { result.Clear(); result.AddRange(verticesValue); }
        public void GetNormals(List<Vector3> result) { result.Clear(); result.AddRange(normalsValue); }
        public void GetTangents(List<Vector4> result) { result.Clear(); result.AddRange(tangentsValue); }
        public void GetColors(List<Color> result) { result.Clear(); result.AddRange(colorsValue); }
        public void GetColors(List<Color32> result) { result.Clear(); result.AddRange(colors32); }
        public void GetUVs(int channel, List<Vector2> result) { result.Clear(); result.AddRange(uvValues[channel].Select(v => (Vector2)v)); }
        public void GetUVs(int channel, List<Vector3> result) { result.Clear(); result.AddRange(uvValues[channel].Select(v => (Vector3)v)); }
        public void GetUVs(int channel, List<Vector4> result) { result.Clear(); result.AddRange(uvValues[channel]); }

        SubMesh Sub(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException($"Specified submesh ({submesh}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({subMeshes.Count}).");
            return subMeshes[submesh];
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex = 0) => SetTriangles(triangles.ToArray(), submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true, 0);
        /// <summary>
        /// An index count that is not a multiple of 3 for triangles, or an index outside the vertex
        /// array, throws an ArgumentException here; Unity logs these as errors instead.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            var s = Sub(submesh);
            indices ??= Array.Empty<int>();
            if (topology == MeshTopology.Triangles && indices.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (var i in indices)
                if (i + baseVertex < 0 || i + baseVertex >= verticesValue.Length)
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            s.indices = (int[])indices.Clone();
            s.topology = topology;
            s.baseVertex = baseVertex;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
        public void SetIndices(ushort[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.Select(i => (int)i).ToArray(), topology, submesh, calculateBounds, baseVertex);

        public int[] GetIndices(int submesh) => GetIndices(submesh, true);
        public int[] GetIndices(int submesh, bool applyBaseVertex) { var s = Sub(submesh); return s.indices.Select(i => applyBaseVertex ? i + s.baseVertex : i).ToArray(); }
        public void GetIndices(List<int> indices, int submesh, bool applyBaseVertex = true) { indices.Clear(); indices.AddRange(GetIndices(submesh, applyBaseVertex)); }
        public int[] GetTriangles(int submesh) => GetTriangles(submesh, true);
        public int[] GetTriangles(int submesh, bool applyBaseVertex) => Sub(submesh).topology == MeshTopology.Triangles ? GetIndices(submesh, applyBaseVertex) : Array.Empty<int>();
        public void GetTriangles(List<int> triangles, int submesh, bool applyBaseVertex = true) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh, applyBaseVertex)); }
        public uint GetIndexCount(int submesh) => (uint)Sub(submesh).indices.Length;
        public uint GetBaseVertex(int submesh) => (uint)Sub(submesh).baseVertex;
        public MeshTopology GetTopology(int submesh) => Sub(submesh).topology;

        public int vertexAttributeCount { get { var a = new List<VertexAttributeDescriptor>(); GetVertexAttributes(a); return a.Count; } }
        public VertexAttributeDescriptor GetVertexAttribute(int index) { var a = new List<VertexAttributeDescriptor>(); GetVertexAttributes(a); return a[index]; }
        public void GetVertexAttributes(List<VertexAttributeDescriptor> attributes)
        {
            attributes.Clear();
            if (verticesValue.Length == 0) return;
            attributes.Add(new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            if (normalsValue.Length > 0) attributes.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3));
            if (tangentsValue.Length > 0) attributes.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4));
            if (colorsValue.Length > 0) attributes.Add(new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4));
            for (var i = 0; i < uvValues.Length; i++)
                if (uvValues[i].Length > 0) attributes.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0 + i, VertexAttributeFormat.Float32, uvDimensions[i]));
            if (boneWeightsValue.Length > 0)
            {
                attributes.Add(new VertexAttributeDescriptor(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4));
                attributes.Add(new VertexAttributeDescriptor(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4));
            }
        }

        public void RecalculateBounds()
        {
            if (verticesValue.Length == 0) { bounds = default; return; }
            var used = subMeshes.SelectMany(s => s.indices.Select(i => i + s.baseVertex)).ToArray();
            IEnumerable<Vector3> points = used.Length > 0 ? used.Select(i => verticesValue[i]) : verticesValue;
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            foreach (var p in points) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        // area-weighted face normals summed per vertex (vertices are not merged, as in Unity)
        public void RecalculateNormals()
        {
            var n = new Vector3[verticesValue.Length];
            for (var s = 0; s < subMeshes.Count; s++)
            {
                if (subMeshes[s].topology != MeshTopology.Triangles) continue;
                var t = GetIndices(s);
                for (var i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(verticesValue[t[i + 1]] - verticesValue[t[i]], verticesValue[t[i + 2]] - verticesValue[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            for (var i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normalsValue = n;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Only clears isReadable: every getter still returns the data afterwards, while Unity
        /// refuses script access to a non-readable mesh's data.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }
}
