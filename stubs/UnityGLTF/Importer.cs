// Stand-in for UnityGLTF's scene importer side: the cache records (BufferCacheData, MaterialCacheData,
// MeshConstructionData), FileLoader (streams files from a folder) and GLTFSceneImporter, which parses a
// .gltf/.glb with GLTFParser, reads its buffers (GLB chunk, data: URIs, files beside it) and builds the
// scene as GameObjects: node names and local TRS in Unity space, a Mesh (with MeshFilter and MeshRenderer)
// per primitive, and materials from the glTF material values. Images are not decoded (no art here): a
// material keeps its factors and has no texture.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GLTF;
using GLTF.Schema;
using UnityEngine;
using UnityGLTF.Extensions;

namespace UnityGLTF.Cache
{
    public class BufferCacheData : IDisposable
    {
        public Stream Stream;
        public long ChunkOffset;
        public void Dispose() { Stream?.Dispose(); Stream = null; }
    }

    public class MaterialCacheData
    {
        public UnityEngine.Material UnityMaterial;
        public UnityEngine.Material UnityMaterialWithVertexColor;
        public GLTF.Schema.Material GLTFMaterial;
    }
}

namespace UnityGLTF
{
    public class MeshConstructionData
    {
        public MeshPrimitive Primitive;
        public Dictionary<string, AttributeAccessor> MeshAttributes;
    }
}

namespace UnityGLTF.Loader
{
    public class FileLoader : ILoader
    {
        readonly string rootDirectoryPath;
        public FileLoader(string rootDirectoryPath) { this.rootDirectoryPath = rootDirectoryPath ?? ""; }
        public Stream LoadedStream { get; private set; }

        public IEnumerator LoadStream(string relativeFilePath)
        {
            if (relativeFilePath == null) throw new ArgumentNullException(nameof(relativeFilePath));
            var path = Path.Combine(rootDirectoryPath, relativeFilePath);
            if (!File.Exists(path)) throw new FileNotFoundException("Buffer file not found", path);
            LoadedStream = File.OpenRead(path);
            yield break;
        }
    }
}

namespace UnityGLTF
{
    using UnityGLTF.Cache;
    using UnityGLTF.Loader;

    public class GLTFSceneImporter
    {
        readonly string gltfFileName;
        readonly ILoader loader;
        GLTFRoot root;
        BufferCacheData[] buffers;
        GameObject[] nodes;
        UnityEngine.Material[] materials;

        public GLTFSceneImporter(string gltfFileName, ILoader externalDataLoader)
        {
            this.gltfFileName = gltfFileName;
            loader = externalDataLoader;
        }

        public GameObject LastLoadedScene { get; private set; }
        public int MaximumLod = 300;

        public IEnumerator LoadScene(int sceneIndex = -1)
        {
            yield return loader.LoadStream(gltfFileName);
            var stream = loader.LoadedStream;
            try
            {
                root = GLTFParser.ParseJson(stream);
                var scene = sceneIndex >= 0 && root.Scenes != null && sceneIndex < root.Scenes.Count ? root.Scenes[sceneIndex] : root.GetDefaultScene();
                if (scene == null) throw new Exception("No default scene in gltf file.");
                LoadBuffers(stream);
                materials = new UnityEngine.Material[root.Materials?.Count ?? 0];
                nodes = new GameObject[root.Nodes?.Count ?? 0];
                var sceneObj = new GameObject(string.IsNullOrEmpty(scene.Name) ? "GLTFScene" : scene.Name);
                // Only nodes, meshes and materials are built in this stub; UnityGLTF also builds
                // the file's skins, animations and morph targets, which are ignored here.
                foreach (var id in scene.Nodes) BuildNode(id.Id).transform.SetParent(sceneObj.transform, false);
                LastLoadedScene = sceneObj;
            }
            finally
            {
                stream.Dispose();
                if (buffers != null) foreach (var b in buffers) b?.Dispose();
            }
        }

        void LoadBuffers(Stream file)
        {
            buffers = new BufferCacheData[root.Buffers?.Count ?? 0];
            for (var i = 0; i < buffers.Length; i++)
            {
                var uri = root.Buffers[i].Uri;
                byte[] data;
                if (string.IsNullOrEmpty(uri))
                {
                    GLTFParser.SeekToBinaryChunk(file, i);
                    data = new byte[root.Buffers[i].ByteLength];
                    file.ReadExactly(data, 0, data.Length);
                }
                else if (uri.StartsWith("data:"))
                    data = Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
                else
                {
                    var e = loader.LoadStream(Uri.UnescapeDataString(uri));
                    while (e.MoveNext()) { }
                    using (var s = loader.LoadedStream) { var m = new MemoryStream(); s.CopyTo(m); data = m.ToArray(); }
                }
                buffers[i] = new BufferCacheData { Stream = new MemoryStream(data, false) };
            }
        }

        GameObject BuildNode(int index)
        {
            if (nodes[index]) return nodes[index];
            var node = root.Nodes[index];
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "GLTFNode" + index : node.Name);
            nodes[index] = go;
            node.GetUnityTRSProperties(out var position, out var rotation, out var scale);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            go.transform.localScale = scale;
            if (node.Mesh != null) BuildMesh(node.Mesh.Value, go);
            if (node.Children != null)
                foreach (var child in node.Children) BuildNode(child.Id).transform.SetParent(go.transform, false);
            return go;
        }

        void BuildMesh(GLTF.Schema.Mesh mesh, GameObject owner)
        {
            for (var i = 0; i < mesh.Primitives.Count; i++)
            {
                var primitive = mesh.Primitives[i];
                if (primitive.Mode != DrawMode.Triangles || !primitive.Attributes.ContainsKey(SemanticProperties.POSITION)) continue;
                var target = owner;
                if (i > 0)
                {
                    target = new GameObject(owner.name + ".prim" + i);
                    target.transform.SetParent(owner.transform, false);
                }
                target.AddComponent<MeshFilter>().sharedMesh = BuildUnityMesh(primitive, mesh.Name);
                target.AddComponent<MeshRenderer>().sharedMaterial = GetMaterial(primitive.Material?.Id ?? -1, primitive.Attributes.ContainsKey(SemanticProperties.Color(0)));
            }
        }

        UnityEngine.Mesh BuildUnityMesh(MeshPrimitive primitive, string name)
        {
            var attributes = new Dictionary<string, AttributeAccessor>();
            AttributeAccessor Accessor(AccessorId id) => new AttributeAccessor { AccessorId = id, Stream = buffers[id.Value.BufferView.Value.Buffer.Id].Stream };
            foreach (var kv in primitive.Attributes) attributes[kv.Key] = Accessor(kv.Value);
            if (primitive.Indices != null) attributes[SemanticProperties.INDICES] = Accessor(primitive.Indices);
            GLTFHelpers.BuildMeshAttributes(ref attributes);

            var position = attributes[SemanticProperties.POSITION];
            SchemaExtensions.ConvertVector3CoordinateSpace(ref position, SchemaExtensions.CoordinateSpaceConversionScale);
            var count = position.AccessorContent.AsVertices.Length;
            var mesh = new UnityEngine.Mesh { name = name ?? "" };
            if (count > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = position.AccessorContent.AsVertices.ToUnityVector3Raw();
            if (attributes.TryGetValue(SemanticProperties.NORMAL, out var normal))
            {
                SchemaExtensions.ConvertVector3CoordinateSpace(ref normal, SchemaExtensions.CoordinateSpaceConversionScale);
                mesh.normals = normal.AccessorContent.AsNormals.ToUnityVector3Raw();
            }
            if (attributes.TryGetValue(SemanticProperties.TANGENT, out var tangent))
            {
                SchemaExtensions.ConvertVector4CoordinateSpace(ref tangent, SchemaExtensions.TangentSpaceConversionScale);
                mesh.tangents = tangent.AccessorContent.AsTangents.ToUnityVector4Raw();
            }
            for (var t = 0; t < 4; t++)
                if (attributes.TryGetValue(SemanticProperties.TexCoord(t), out var uv))
                {
                    SchemaExtensions.FlipTexCoordArrayV(ref uv);
                    mesh.SetUVs(t, uv.AccessorContent.AsTexcoords.ToUnityVector2Raw());
                }
            if (attributes.TryGetValue(SemanticProperties.Color(0), out var colors)) mesh.colors = colors.AccessorContent.AsColors.ToUnityColorRaw();
            int[] triangles;
            if (attributes.TryGetValue(SemanticProperties.INDICES, out var indices))
            {
                SchemaExtensions.FlipFaces(ref indices);
                triangles = indices.AccessorContent.AsUInts.ToIntArrayRaw();
            }
            else
            {
                // unindexed: every three vertices a triangle, turned for Unity's handedness
                triangles = MeshPrimitive.GenerateTriangles(count);
                for (var i = 0; i + 2 < triangles.Length; i += 3) (triangles[i], triangles[i + 2]) = (triangles[i + 2], triangles[i]);
            }
            mesh.triangles = triangles;
            if (mesh.normals.Length == 0) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        UnityEngine.Material GetMaterial(int index, bool vertexColors)
        {
            if (index < 0 || index >= materials.Length) return new MetalRoughMap(MaximumLod) { Name = "Default" }.Material;
            if (materials[index]) return materials[index];
            var def = root.Materials[index];
            StandardMap map;
            if (def.Extensions != null && def.Extensions.TryGetValue(KHR_materials_pbrSpecularGlossinessExtensionFactory.EXTENSION_NAME, out var sg) && sg is KHR_materials_pbrSpecularGlossinessExtension specGloss)
                map = new SpecGlossMap(MaximumLod)
                {
                    DiffuseFactor = specGloss.DiffuseFactor.ToUnityColorRaw(), SpecularFactor = specGloss.SpecularFactor.ToUnityVector3Raw(), GlossinessFactor = specGloss.GlossinessFactor,
                };
            else if (def.Extensions != null && def.Extensions.ContainsKey(KHR_materials_unlitExtensionFactory.EXTENSION_NAME))
                map = new UnlitMap(MaximumLod) { BaseColorFactor = (def.PbrMetallicRoughness?.BaseColorFactor ?? GLTF.Math.Color.White).ToUnityColorRaw() };
            else
            {
                var pbr = def.PbrMetallicRoughness ?? new PbrMetallicRoughness();
                map = new MetalRoughMap(MaximumLod) { BaseColorFactor = pbr.BaseColorFactor.ToUnityColorRaw(), MetallicFactor = pbr.MetallicFactor, RoughnessFactor = pbr.RoughnessFactor };
            }
            map.Name = def.Name;
            map.AlphaMode = def.AlphaMode;
            map.AlphaCutoff = def.AlphaCutoff;
            map.DoubleSided = def.DoubleSided;
            map.EmissiveFactor = def.EmissiveFactor.ToUnityColorRaw();
            map.VertexColorsEnabled = vertexColors;
            return materials[index] = map.Material;
        }
    }
}
