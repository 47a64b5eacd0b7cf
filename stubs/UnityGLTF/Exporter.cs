// Stand-in for UnityGLTF's GLTFSceneExporter (the Wild fork): writes Transform trees as a .gltf with one
// .bin buffer and PNG images beside it. Nodes carry their names and local TRS (mirrored back to glTF's
// right-handed space), MeshFilter meshes become meshes with one primitive per submesh (positions,
// normals, tangents, two UV sets, colours, indices), renderer materials become PBR materials from the
// GLTF shader properties, and textures become images through the shared image-export mapper. The fork's
// switches add BRILATO_boundsi / BRILATO_color on images, BRILATO_layers (names from the root's
// AssetMetadata.layerNames, an index from each node's NodeData.layerIndex, both found by name), and the
// hasDocs / importFilename / importGUID extras.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GLTF.Schema;
using Newtonsoft.Json.Linq;
using UnityEngine;
using WrapMode = GLTF.Schema.WrapMode;
using Scene = GLTF.Schema.Scene;

namespace UnityGLTF
{
    public class GLTFSceneExporter
    {
        public delegate string RetrieveTexturePathDelegate(UnityEngine.Texture texture);
        public enum TextureExportType { BaseColor, MetallicRoughness, Normal, Occlusion, Emissive }

        // shared between the exporters of one import; imageExportMapper is the project's IGLTFImageExportMapper
        // (declared in the project, so it is reached by its method name)
        public class SharedContext
        {
            public IGLTFImageExportMapper imageExportMapper;
        }

        readonly Transform[] rootTransforms;
        readonly RetrieveTexturePathDelegate retrieveTexturePath;
        readonly GLTFRoot root;
        readonly MemoryStream bin = new MemoryStream();
        readonly Dictionary<UnityEngine.Mesh, MeshId> meshes = new Dictionary<UnityEngine.Mesh, MeshId>();
        readonly Dictionary<UnityEngine.Material, MaterialId> materials = new Dictionary<UnityEngine.Material, MaterialId>();
        readonly Dictionary<(UnityEngine.Texture, TextureExportType), TextureId> textures = new Dictionary<(UnityEngine.Texture, TextureExportType), TextureId>();
        readonly List<(UnityEngine.Texture texture, Image image)> imagesToWrite = new List<(UnityEngine.Texture, Image)>();
        SharedContext context;

        public bool ExtensionWildBounds, ExtensionWildColor, ExtensionWildLayers, ExtrasWildHasDocuments;
        public string AssetExtrasWildImportFilename, AssetExtrasWildImportGUID;

        public GLTFSceneExporter(Transform[] rootTransforms, RetrieveTexturePathDelegate retrieveTexturePathDelegate)
        {
            this.rootTransforms = rootTransforms;
            retrieveTexturePath = retrieveTexturePathDelegate;
            root = new GLTFRoot
            {
                Asset = new Asset { Version = "2.0", Generator = "UnityGLTF" },
                Accessors = new List<Accessor>(), Buffers = new List<GLTF.Schema.Buffer>(), BufferViews = new List<BufferView>(),
                Images = new List<Image>(), Materials = new List<GLTF.Schema.Material>(), Meshes = new List<GLTF.Schema.Mesh>(),
                Nodes = new List<Node>(), Samplers = new List<Sampler>(), Scenes = new List<Scene>(), Textures = new List<GLTFTexture>(),
            };
        }

        public GLTFRoot GetRoot() => root;

        public GLTFRoot SaveGLTFandBin(string path, string fileName, SharedContext sharedContext)
        {
            context = sharedContext;
            if (ExtrasWildHasDocuments) root.Extras = new JObject { ["hasDocs"] = true };
            if (AssetExtrasWildImportFilename != null || AssetExtrasWildImportGUID != null)
            {
                var extras = new JObject();
                if (AssetExtrasWildImportFilename != null) extras["importFilename"] = AssetExtrasWildImportFilename;
                if (AssetExtrasWildImportGUID != null) extras["importGUID"] = AssetExtrasWildImportGUID;
                root.Asset.Extras = extras;
            }

            var scene = new Scene();
            root.Scene = new SceneId { Id = 0, Root = root };
            root.Scenes.Add(scene);
            foreach (var t in rootTransforms) scene.Nodes.Add(ExportNode(t));
            if (ExtensionWildLayers && LayerNames() is string[] layers)
            {
                root.ImportExtension(WILD_layers_ExtensionFactory.EXTENSION_NAME);
                root.AddExtension(WILD_layers_ExtensionFactory.EXTENSION_NAME, new WILD_layers_rootExtension { layers = layers });
            }
            if (context?.imageExportMapper != null && context.imageExportMapper.GetType().GetMethod("GetExtensions")?.Invoke(context.imageExportMapper, null) is IEnumerable<(string, bool)> used)
                foreach (var (name, required) in used)
                {
                    root.ImportExtension(name);
                    if (required) (root.ExtensionsRequired ??= new List<string>()).Add(name);
                }

            Directory.CreateDirectory(path);
            var binName = fileName + ".bin";
            if (bin.Length > 0)
            {
                root.Buffers.Add(new GLTF.Schema.Buffer { Uri = Uri.EscapeDataString(binName), ByteLength = (int)bin.Length });
                File.WriteAllBytes(Path.Combine(path, binName), bin.ToArray());
            }
            foreach (var (texture, image) in imagesToWrite)
                if (texture is Texture2D t2d) File.WriteAllBytes(Path.Combine(path, Uri.UnescapeDataString(image.Uri)), t2d.EncodeToPNG());
            using (var w = File.CreateText(Path.Combine(path, fileName + ".gltf"))) root.Serialize(w);
            return root;
        }

        NodeId ExportNode(Transform t)
        {
            var node = new Node { Name = t.name };
            var id = new NodeId { Id = root.Nodes.Count, Root = root };
            root.Nodes.Add(node);
            var p = t.localPosition;
            var r = t.localRotation;
            var s = t.localScale;
            node.Translation = new GLTF.Math.Vector3(0f - p.x, p.y, p.z);
            node.Rotation = new GLTF.Math.Quaternion(r.x, 0f - r.y, 0f - r.z, r.w);
            node.Scale = new GLTF.Math.Vector3(s.x, s.y, s.z);
            if (ExtensionWildLayers && Field(t, "NodeData", "layerIndex") is int layer && layer >= 0)
                node.AddExtension(WILD_layers_ExtensionFactory.EXTENSION_NAME, new WILD_layers_nodeExtension { layer = layer });

            var filter = t.GetComponent<MeshFilter>();
            var renderer = t.GetComponent<MeshRenderer>();
            // Only MeshFilter meshes are exported in this stub; UnityGLTF also exports the
            // sharedMesh of a SkinnedMeshRenderer, so a skinned object comes out here as a bare
            // node with no mesh.
            if (filter && filter.sharedMesh) node.Mesh = ExportMesh(filter.sharedMesh, renderer ? renderer.sharedMaterials : new UnityEngine.Material[0]);

            foreach (Transform child in t)
                (node.Children ??= new List<NodeId>()).Add(ExportNode(child));
            return id;
        }

        MeshId ExportMesh(UnityEngine.Mesh mesh, UnityEngine.Material[] mats)
        {
            if (meshes.TryGetValue(mesh, out var existing)) return existing;
            var gm = new GLTF.Schema.Mesh { Name = mesh.name };
            var shared = new Dictionary<string, AccessorId>();
            var v = mesh.vertices;
            var position = Floats(v.Select(x => new[] { 0f - x.x, x.y, x.z }));
            shared[SemanticProperties.POSITION] = AddAccessor(position, 3, GLTFAccessorAttributeType.VEC3, BufferViewTarget.ArrayBuffer, withBounds: true);
            if (mesh.normals is UnityEngine.Vector3[] n && n.Length == v.Length)
                shared[SemanticProperties.NORMAL] = AddAccessor(Floats(n.Select(x => new[] { 0f - x.x, x.y, x.z })), 3, GLTFAccessorAttributeType.VEC3, BufferViewTarget.ArrayBuffer);
            if (mesh.tangents is UnityEngine.Vector4[] tg && tg.Length == v.Length)
                shared[SemanticProperties.TANGENT] = AddAccessor(Floats(tg.Select(x => new[] { 0f - x.x, x.y, x.z, 0f - x.w })), 4, GLTFAccessorAttributeType.VEC4, BufferViewTarget.ArrayBuffer);
            var uvs = new[] { mesh.uv, mesh.uv2 };
            for (var i = 0; i < uvs.Length; i++)
                if (uvs[i] is UnityEngine.Vector2[] uv && uv.Length == v.Length)
                    shared[SemanticProperties.TexCoord(i)] = AddAccessor(Floats(uv.Select(x => new[] { x.x, 1f - x.y })), 2, GLTFAccessorAttributeType.VEC2, BufferViewTarget.ArrayBuffer);
            if (mesh.colors is UnityEngine.Color[] c && c.Length == v.Length)
                shared[SemanticProperties.Color(0)] = AddAccessor(Floats(c.Select(x => new[] { x.r, x.g, x.b, x.a })), 4, GLTFAccessorAttributeType.VEC4, BufferViewTarget.ArrayBuffer);

            for (var sub = 0; sub < mesh.subMeshCount; sub++)
            {
                var tris = mesh.GetTriangles(sub);
                var flipped = new uint[tris.Length];
                for (var i = 0; i + 2 < tris.Length; i += 3) { flipped[i] = (uint)tris[i + 2]; flipped[i + 1] = (uint)tris[i + 1]; flipped[i + 2] = (uint)tris[i]; }
                var prim = new MeshPrimitive { Attributes = new Dictionary<string, AccessorId>(shared), Indices = AddIndices(flipped) };
                var mat = sub < mats.Length ? mats[sub] : mats.LastOrDefault();
                if (mat) prim.Material = ExportMaterial(mat);
                gm.Primitives.Add(prim);
            }
            var id = new MeshId { Id = root.Meshes.Count, Root = root };
            root.Meshes.Add(gm);
            return meshes[mesh] = id;
        }

        static float[] Floats(IEnumerable<float[]> items) => items.SelectMany(x => x).ToArray();

        BufferViewId AddView(byte[] data, BufferViewTarget target)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            var view = new BufferView { Buffer = new BufferId { Id = 0, Root = root }, ByteOffset = (int)bin.Length, ByteLength = data.Length, Target = target };
            bin.Write(data, 0, data.Length);
            root.BufferViews.Add(view);
            return new BufferViewId { Id = root.BufferViews.Count - 1, Root = root };
        }

        AccessorId AddAccessor(float[] values, int width, GLTFAccessorAttributeType type, BufferViewTarget target, bool withBounds = false)
        {
            var bytes = new byte[values.Length * 4];
            System.Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            var acc = new Accessor { BufferView = AddView(bytes, target), ComponentType = GLTFComponentType.Float, Count = values.Length / width, Type = type };
            if (withBounds && acc.Count > 0)
            {
                acc.Min = Enumerable.Range(0, width).Select(c => (double)Enumerable.Range(0, acc.Count).Min(i => values[i * width + c])).ToList();
                acc.Max = Enumerable.Range(0, width).Select(c => (double)Enumerable.Range(0, acc.Count).Max(i => values[i * width + c])).ToList();
            }
            root.Accessors.Add(acc);
            return new AccessorId { Id = root.Accessors.Count - 1, Root = root };
        }

        AccessorId AddIndices(uint[] indices)
        {
            var bytes = new byte[indices.Length * 4];
            System.Buffer.BlockCopy(indices, 0, bytes, 0, bytes.Length);
            var acc = new Accessor { BufferView = AddView(bytes, BufferViewTarget.ElementArrayBuffer), ComponentType = GLTFComponentType.UnsignedInt, Count = indices.Length, Type = GLTFAccessorAttributeType.SCALAR };
            root.Accessors.Add(acc);
            return new AccessorId { Id = root.Accessors.Count - 1, Root = root };
        }

        MaterialId ExportMaterial(UnityEngine.Material m)
        {
            if (materials.TryGetValue(m, out var existing)) return existing;
            var gm = new GLTF.Schema.Material { Name = m.name, PbrMetallicRoughness = new PbrMetallicRoughness() };
            var pbr = gm.PbrMetallicRoughness;
            if (m.HasProperty("_Color")) { var c = m.GetColor("_Color"); pbr.BaseColorFactor = new GLTF.Math.Color(c.r, c.g, c.b, c.a); }
            if (m.HasProperty("_Metallic")) pbr.MetallicFactor = m.GetFloat("_Metallic");
            if (m.HasProperty("_Roughness")) pbr.RoughnessFactor = m.GetFloat("_Roughness");
            else if (m.HasProperty("_Glossiness")) pbr.RoughnessFactor = 1f - m.GetFloat("_Glossiness");
            if (m.HasProperty("_Mode")) gm.AlphaMode = (AlphaMode)(int)m.GetFloat("_Mode");
            if (m.HasProperty("_Cutoff")) gm.AlphaCutoff = m.GetFloat("_Cutoff");
            if (m.HasProperty("_Cull")) gm.DoubleSided = m.GetFloat("_Cull") == 0f;
            if (m.HasProperty("_EmissionColor")) { var e = m.GetColor("_EmissionColor"); gm.EmissiveFactor = new GLTF.Math.Color(e.r, e.g, e.b, 1f); }
            pbr.BaseColorTexture = TextureInfo(m, "_MainTex", TextureExportType.BaseColor);
            // The metallic-gloss map becomes the metallic-roughness texture with its pixels
            // unchanged, and the bump map becomes the normal texture just as stored; UnityGLTF
            // converts both through channel-swapping materials, since Unity keeps smoothness in
            // alpha where glTF expects roughness in green.
            pbr.MetallicRoughnessTexture = TextureInfo(m, "_MetallicGlossMap", TextureExportType.MetallicRoughness);
            if (TextureId(m, "_BumpMap", TextureExportType.Normal) is TextureId normal)
                gm.NormalTexture = new NormalTextureInfo { Index = normal, Scale = m.HasProperty("_BumpScale") ? m.GetFloat("_BumpScale") : 1.0 };
            if (TextureId(m, "_OcclusionMap", TextureExportType.Occlusion) is TextureId occlusion)
                gm.OcclusionTexture = new OcclusionTextureInfo { Index = occlusion, Strength = m.HasProperty("_OcclusionStrength") ? m.GetFloat("_OcclusionStrength") : 1.0 };
            gm.EmissiveTexture = TextureInfo(m, "_EmissionMap", TextureExportType.Emissive);
            var id = new MaterialId { Id = root.Materials.Count, Root = root };
            root.Materials.Add(gm);
            return materials[m] = id;
        }

        TextureInfo TextureInfo(UnityEngine.Material m, string property, TextureExportType type)
            => TextureId(m, property, type) is TextureId id ? new TextureInfo { Index = id } : null;

        TextureId TextureId(UnityEngine.Material m, string property, TextureExportType type)
        {
            var tex = m.HasProperty(property) ? m.GetTexture(property) : null;
            if (!tex) return null;
            if (textures.TryGetValue((tex, type), out var existing)) return existing;
            var imageId = ExportImage(tex, type);
            var sampler = new Sampler { WrapS = Wrap(tex.wrapModeU), WrapT = Wrap(tex.wrapModeV) };
            root.Samplers.Add(sampler);
            root.Textures.Add(new GLTFTexture { Source = imageId, Sampler = new SamplerId { Id = root.Samplers.Count - 1, Root = root } });
            return textures[(tex, type)] = new TextureId { Id = root.Textures.Count - 1, Root = root };
        }

        static WrapMode Wrap(TextureWrapMode mode) => mode switch
        {
            TextureWrapMode.Clamp => WrapMode.ClampToEdge, TextureWrapMode.Mirror => WrapMode.MirroredRepeat, _ => WrapMode.Repeat,
        };

        // the image for a texture: the shared mapper may already have one (then it is reused as is)
        ImageId ExportImage(UnityEngine.Texture tex, TextureExportType type)
        {
            ImageId imageId = null;
            var mapper = context?.imageExportMapper;
            if (mapper != null && mapper.ExportImage(root, tex, type, out imageId)) return imageId;
            if (imageId == null)
            {
                imageId = new ImageId { Id = root.Images.Count, Root = root };
                root.Images.Add(new Image());
            }
            var image = imageId.Value;
            image.Uri = Uri.EscapeDataString((retrieveTexturePath?.Invoke(tex) ?? tex.name) + ".png");
            image.MimeType = "image/png";
            if (ExtensionWildBounds) image.AddExtension("BRILATO_boundsi", new DefaultExtension(new JProperty("BRILATO_boundsi", new JObject { ["x"] = tex.width, ["y"] = tex.height })));
            if (ExtensionWildColor && tex is Texture2D t2d && t2d.width > 0 && t2d.height > 0)
            {
                var px = t2d.GetPixels();
                var avg = new UnityEngine.Color(px.Average(p => p.r), px.Average(p => p.g), px.Average(p => p.b), px.Average(p => p.a));
                image.AddExtension("BRILATO_color", new DefaultExtension(new JProperty("BRILATO_color", new JObject { ["color"] = new JArray(avg.r, avg.g, avg.b, avg.a) })));
            }
            if (ExtensionWildBounds) root.ImportExtension("BRILATO_boundsi");
            if (ExtensionWildColor) root.ImportExtension("BRILATO_color");
            imagesToWrite.Add((tex, image));
            return imageId;
        }

        // the fork read the project's own components; found here by type and field name
        static object Field(Component c, string typeName, string field)
        {
            var comp = c.GetComponents<Component>().FirstOrDefault(x => x && x.GetType().Name == typeName);
            return comp?.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(comp);
        }

        string[] LayerNames() => rootTransforms.Select(t => Field(t, "AssetMetadata", "layerNames") as string[]).FirstOrDefault(l => l != null);
    }
}
