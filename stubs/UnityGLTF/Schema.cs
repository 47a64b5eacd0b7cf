// Stand-in for UnityGLTF's GLTF.Schema (the glTF 2.0 object model): GLTFRoot and the objects it holds, the
// typed ids between them, and the extension registry. Each object reads itself from and writes itself to
// the glTF JSON (Newtonsoft JObjects); top-level members it does not model (animations, …) are kept as
// they were and written back unchanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GLTF.Schema
{
    public enum GLTFComponentType { Byte = 5120, UnsignedByte = 5121, Short = 5122, UnsignedShort = 5123, UnsignedInt = 5125, Float = 5126 }
    public enum GLTFAccessorAttributeType { SCALAR, VEC2, VEC3, VEC4, MAT2, MAT3, MAT4 }
    public enum BufferViewTarget { None = 0, ArrayBuffer = 34962, ElementArrayBuffer = 34963 }
    public enum DrawMode { Points = 0, Lines = 1, LineLoop = 2, LineStrip = 3, Triangles = 4, TriangleStrip = 5, TriangleFan = 6 }
    public enum AlphaMode { OPAQUE, MASK, BLEND }
    public enum CameraType { perspective, orthographic }
    public enum WrapMode { None = 0, ClampToEdge = 33071, MirroredRepeat = 33648, Repeat = 10497 }
    public enum MagFilterMode { None = 0, Nearest = 9728, Linear = 9729 }
    public enum MinFilterMode { None = 0, Nearest = 9728, Linear = 9729, NearestMipmapNearest = 9984, LinearMipmapNearest = 9985, NearestMipmapLinear = 9986, LinearMipmapLinear = 9987 }

    // the attribute names of a mesh primitive (INDICES is the loader's own key for the index accessor)
    public static class SemanticProperties
    {
        public const string POSITION = "POSITION", NORMAL = "NORMAL", TANGENT = "TANGENT", INDICES = "INDICES";
        public static string TexCoord(int i) => "TEXCOORD_" + i;
        public static string Color(int i) => "COLOR_" + i;
        public static string Joint(int i) => "JOINTS_" + i;
        public static string Weight(int i) => "WEIGHTS_" + i;
    }

    public interface IExtension
    {
        JProperty Serialize();
        IExtension Clone(GLTFRoot root);
    }

    public abstract class ExtensionFactory
    {
        public string ExtensionName;
        public abstract IExtension Deserialize(GLTFRoot root, JProperty extensionToken);
    }

    // an extension nobody registered: kept as written
    public class DefaultExtension : IExtension
    {
        public JProperty ExtensionData { get; }
        public DefaultExtension(JProperty data) { ExtensionData = data; }
        public JProperty Serialize() => (JProperty)ExtensionData.DeepClone();
        public IExtension Clone(GLTFRoot root) => new DefaultExtension(Serialize());
    }

    public class GLTFProperty
    {
        static readonly Dictionary<string, ExtensionFactory> registry = new Dictionary<string, ExtensionFactory>();

        /// <summary>
        /// Only these two factories are registered in this stub, whereas UnityGLTF registers more,
        /// KHR_materials_unlit among them, so extensions that UnityGLTF reads into typed objects
        /// come back here as DefaultExtension holding a copy of their JSON.
        /// </summary>
        static GLTFProperty()
        {
            RegisterExtension(new ExtTextureTransformExtensionFactory());
            RegisterExtension(new KHR_materials_pbrSpecularGlossinessExtensionFactory());
        }

        public static void RegisterExtension(ExtensionFactory factory) { lock (registry) registry[factory.ExtensionName] = factory; }

        public Dictionary<string, IExtension> Extensions;
        public JToken Extras;

        public void AddExtension(string name, IExtension extension)
        {
            if (Extensions == null) Extensions = new Dictionary<string, IExtension>();
            Extensions[name] = extension;
        }

        internal void ReadProperty(JObject o, GLTFRoot root)
        {
            Extras = o["extras"]?.DeepClone();
            if (!(o["extensions"] is JObject exts)) return;
            Extensions = new Dictionary<string, IExtension>();
            foreach (var p in exts.Properties())
            {
                ExtensionFactory f;
                lock (registry) registry.TryGetValue(p.Name, out f);
                Extensions[p.Name] = f?.Deserialize(root, p) ?? new DefaultExtension((JProperty)p.DeepClone());
            }
        }

        internal JObject WriteProperty(JObject o)
        {
            if (Extensions != null && Extensions.Count > 0)
            {
                var exts = new JObject();
                foreach (var kv in Extensions)
                {
                    var p = kv.Value?.Serialize();
                    if (p != null) exts[kv.Key] = p.Value;
                }
                o["extensions"] = exts;
            }
            if (Extras != null) o["extras"] = Extras.DeepClone();
            return o;
        }

        // small helpers for reading and writing the JSON
        internal static int Int(JObject o, string key, int fallback = 0) => o[key] is JToken t && t.Type != JTokenType.Null ? (int)t : fallback;
        internal static double Num(JObject o, string key, double fallback) => o[key] is JToken t && t.Type != JTokenType.Null ? (double)t : fallback;
        internal static string Str(JObject o, string key) => (string)o[key];
        internal static T Id<T>(JObject o, string key, GLTFRoot root) where T : GLTFIdBase, new() => o[key] is JToken t && t.Type == JTokenType.Integer ? new T { Id = (int)t, Root = root } : null;
        internal static List<T> Ids<T>(JObject o, string key, GLTFRoot root) where T : GLTFIdBase, new() => (o[key] as JArray)?.Select(t => new T { Id = (int)t, Root = root }).ToList();
        internal static List<T> Objects<T>(JObject o, string key, Func<JObject, T> read) => (o[key] as JArray)?.Select(t => read((JObject)t)).ToList();
        internal static float[] Floats(JObject o, string key) => (o[key] as JArray)?.Select(t => (float)t).ToArray();
        internal static void Put(JObject o, string key, GLTFIdBase id) { if (id != null) o[key] = id.Id; }
        internal static void Put<T>(JObject o, string key, List<T> ids) where T : GLTFIdBase { if (ids != null && ids.Count > 0) o[key] = new JArray(ids.Select(i => i.Id)); }
        internal static void Put<T>(JObject o, string key, List<T> items, Func<T, JObject> write) { if (items != null && items.Count > 0) o[key] = new JArray(items.Select(write)); }
        internal static void Put(JObject o, string key, string value) { if (!string.IsNullOrEmpty(value)) o[key] = value; }
        internal static JArray Arr(params float[] v) => new JArray(v);
        internal static GLTF.Math.Color Color(JObject o, string key, GLTF.Math.Color fallback)
        {
            var f = Floats(o, key);
            return f == null ? fallback : f.Length == 3 ? new GLTF.Math.Color(f[0], f[1], f[2], 1f) : new GLTF.Math.Color(f[0], f[1], f[2], f[3]);
        }
        internal static GLTF.Math.Vector2 Vec2(JObject o, string key, GLTF.Math.Vector2 fallback) { var f = Floats(o, key); return f == null ? fallback : new GLTF.Math.Vector2(f[0], f[1]); }
        internal static GLTF.Math.Vector3 Vec3(JObject o, string key, GLTF.Math.Vector3 fallback) { var f = Floats(o, key); return f == null ? fallback : new GLTF.Math.Vector3(f[0], f[1], f[2]); }
    }

    public class GLTFChildOfRootProperty : GLTFProperty
    {
        public string Name;
        internal void ReadChild(JObject o, GLTFRoot root) { Name = Str(o, "name"); ReadProperty(o, root); }
        internal JObject WriteChild(JObject o) { Put(o, "name", Name); return WriteProperty(o); }
    }

    // ids: an index into one of the root's lists
    public abstract class GLTFIdBase
    {
        public int Id;
        public GLTFRoot Root;
    }
    public abstract class GLTFId<T> : GLTFIdBase
    {
        public abstract T Value { get; }
    }
    public class AccessorId : GLTFId<Accessor> { public override Accessor Value => Root.Accessors[Id]; }
    public class BufferId : GLTFId<Buffer> { public override Buffer Value => Root.Buffers[Id]; }
    public class BufferViewId : GLTFId<BufferView> { public override BufferView Value => Root.BufferViews[Id]; }
    public class CameraId : GLTFId<Camera> { public override Camera Value => Root.Cameras[Id]; }
    public class ImageId : GLTFId<Image> { public override Image Value => Root.Images[Id]; }
    public class MaterialId : GLTFId<Material> { public override Material Value => Root.Materials[Id]; }
    public class MeshId : GLTFId<Mesh> { public override Mesh Value => Root.Meshes[Id]; }
    public class NodeId : GLTFId<Node> { public override Node Value => Root.Nodes[Id]; }
    public class SamplerId : GLTFId<Sampler> { public override Sampler Value => Root.Samplers[Id]; }
    public class SceneId : GLTFId<Scene> { public override Scene Value => Root.Scenes[Id]; }
    public class SkinId : GLTFId<Skin> { public override Skin Value => Root.Skins[Id]; }
    public class TextureId : GLTFId<GLTFTexture> { public override GLTFTexture Value => Root.Textures[Id]; }

    public class Asset : GLTFProperty
    {
        public string Copyright, Generator, Version = "2.0", MinVersion;
        internal static Asset Read(JObject o, GLTFRoot root)
        {
            var a = new Asset { Copyright = Str(o, "copyright"), Generator = Str(o, "generator"), Version = Str(o, "version"), MinVersion = Str(o, "minVersion") };
            a.ReadProperty(o, root);
            return a;
        }
        internal JObject Write()
        {
            var o = new JObject();
            Put(o, "copyright", Copyright); Put(o, "generator", Generator); Put(o, "version", Version ?? "2.0"); Put(o, "minVersion", MinVersion);
            return WriteProperty(o);
        }
    }

    public class Buffer : GLTFChildOfRootProperty
    {
        public string Uri;
        public int ByteLength;
        internal static Buffer Read(JObject o, GLTFRoot root)
        {
            var b = new Buffer { Uri = Str(o, "uri"), ByteLength = Int(o, "byteLength") };
            b.ReadChild(o, root);
            return b;
        }
        internal JObject Write() { var o = new JObject(); Put(o, "uri", Uri); o["byteLength"] = ByteLength; return WriteChild(o); }
    }

    public class BufferView : GLTFChildOfRootProperty
    {
        public BufferId Buffer;
        public int ByteOffset, ByteLength, ByteStride;
        public BufferViewTarget Target;
        internal static BufferView Read(JObject o, GLTFRoot root)
        {
            var v = new BufferView
            {
                Buffer = Id<BufferId>(o, "buffer", root), ByteOffset = Int(o, "byteOffset"), ByteLength = Int(o, "byteLength"),
                ByteStride = Int(o, "byteStride"), Target = (BufferViewTarget)Int(o, "target"),
            };
            v.ReadChild(o, root);
            return v;
        }
        internal JObject Write()
        {
            var o = new JObject();
            Put(o, "buffer", Buffer);
            if (ByteOffset != 0) o["byteOffset"] = ByteOffset;
            o["byteLength"] = ByteLength;
            if (ByteStride != 0) o["byteStride"] = ByteStride;
            if (Target != BufferViewTarget.None) o["target"] = (int)Target;
            return WriteChild(o);
        }
    }

    public class Accessor : GLTFChildOfRootProperty
    {
        public BufferViewId BufferView;
        public int ByteOffset, Count;
        public GLTFComponentType ComponentType;
        public bool Normalized;
        public GLTFAccessorAttributeType Type;
        public List<double> Max, Min;
        public JToken Sparse;

        internal static Accessor Read(JObject o, GLTFRoot root)
        {
            var a = new Accessor
            {
                BufferView = Id<BufferViewId>(o, "bufferView", root), ByteOffset = Int(o, "byteOffset"), Count = Int(o, "count"),
                ComponentType = (GLTFComponentType)Int(o, "componentType"), Normalized = (bool?)o["normalized"] ?? false,
                Type = Enum.Parse<GLTFAccessorAttributeType>(Str(o, "type")),
                Max = (o["max"] as JArray)?.Select(t => (double)t).ToList(), Min = (o["min"] as JArray)?.Select(t => (double)t).ToList(),
                Sparse = o["sparse"]?.DeepClone(),
            };
            a.ReadChild(o, root);
            return a;
        }
        internal JObject Write()
        {
            var o = new JObject();
            Put(o, "bufferView", BufferView);
            if (ByteOffset != 0) o["byteOffset"] = ByteOffset;
            o["componentType"] = (int)ComponentType;
            if (Normalized) o["normalized"] = true;
            o["count"] = Count;
            o["type"] = Type.ToString();
            if (Max != null) o["max"] = new JArray(Max);
            if (Min != null) o["min"] = new JArray(Min);
            if (Sparse != null) o["sparse"] = Sparse.DeepClone();
            return WriteChild(o);
        }

        public static int ComponentCount(GLTFAccessorAttributeType type) => type switch
        {
            GLTFAccessorAttributeType.SCALAR => 1, GLTFAccessorAttributeType.VEC2 => 2, GLTFAccessorAttributeType.VEC3 => 3,
            GLTFAccessorAttributeType.VEC4 => 4, GLTFAccessorAttributeType.MAT2 => 4, GLTFAccessorAttributeType.MAT3 => 9, _ => 16,
        };
        public static int ComponentSize(GLTFComponentType type) => type switch
        {
            GLTFComponentType.Byte => 1, GLTFComponentType.UnsignedByte => 1, GLTFComponentType.Short => 2, GLTFComponentType.UnsignedShort => 2, _ => 4,
        };
    }

    public class Image : GLTFChildOfRootProperty
    {
        public string Uri, MimeType;
        public BufferViewId BufferView;
        internal static Image Read(JObject o, GLTFRoot root)
        {
            var i = new Image { Uri = Str(o, "uri"), MimeType = Str(o, "mimeType"), BufferView = Id<BufferViewId>(o, "bufferView", root) };
            i.ReadChild(o, root);
            return i;
        }
        internal JObject Write() { var o = new JObject(); Put(o, "uri", Uri); Put(o, "mimeType", MimeType); Put(o, "bufferView", BufferView); return WriteChild(o); }
    }

    public class Sampler : GLTFChildOfRootProperty
    {
        public MagFilterMode MagFilter;
        public MinFilterMode MinFilter;
        public WrapMode WrapS = WrapMode.Repeat, WrapT = WrapMode.Repeat;
        internal static Sampler Read(JObject o, GLTFRoot root)
        {
            var s = new Sampler
            {
                MagFilter = (MagFilterMode)Int(o, "magFilter"), MinFilter = (MinFilterMode)Int(o, "minFilter"),
                WrapS = (WrapMode)Int(o, "wrapS", (int)WrapMode.Repeat), WrapT = (WrapMode)Int(o, "wrapT", (int)WrapMode.Repeat),
            };
            s.ReadChild(o, root);
            return s;
        }
        internal JObject Write()
        {
            var o = new JObject();
            if (MagFilter != MagFilterMode.None) o["magFilter"] = (int)MagFilter;
            if (MinFilter != MinFilterMode.None) o["minFilter"] = (int)MinFilter;
            if (WrapS != WrapMode.Repeat && WrapS != WrapMode.None) o["wrapS"] = (int)WrapS;
            if (WrapT != WrapMode.Repeat && WrapT != WrapMode.None) o["wrapT"] = (int)WrapT;
            return WriteChild(o);
        }
    }

    public class GLTFTexture : GLTFChildOfRootProperty
    {
        public SamplerId Sampler;
        public ImageId Source;
        internal static GLTFTexture Read(JObject o, GLTFRoot root)
        {
            var t = new GLTFTexture { Sampler = Id<SamplerId>(o, "sampler", root), Source = Id<ImageId>(o, "source", root) };
            t.ReadChild(o, root);
            return t;
        }
        internal JObject Write() { var o = new JObject(); Put(o, "sampler", Sampler); Put(o, "source", Source); return WriteChild(o); }
    }

    public class TextureInfo : GLTFProperty
    {
        public TextureId Index;
        public int TexCoord;
        internal void ReadInfo(JObject o, GLTFRoot root) { Index = Id<TextureId>(o, "index", root); TexCoord = Int(o, "texCoord"); ReadProperty(o, root); }
        internal JObject WriteInfo(JObject o) { Put(o, "index", Index); if (TexCoord != 0) o["texCoord"] = TexCoord; return WriteProperty(o); }
        internal static TextureInfo Read(JObject o, GLTFRoot root) { if (o == null) return null; var t = new TextureInfo(); t.ReadInfo(o, root); return t; }
        internal virtual JObject Write() => WriteInfo(new JObject());
    }

    public class NormalTextureInfo : TextureInfo
    {
        public double Scale = 1.0;
        internal static new NormalTextureInfo Read(JObject o, GLTFRoot root) { if (o == null) return null; var t = new NormalTextureInfo { Scale = Num(o, "scale", 1.0) }; t.ReadInfo(o, root); return t; }
        internal override JObject Write() { var o = WriteInfo(new JObject()); if (Scale != 1.0) o["scale"] = Scale; return o; }
    }

    public class OcclusionTextureInfo : TextureInfo
    {
        public double Strength = 1.0;
        internal static new OcclusionTextureInfo Read(JObject o, GLTFRoot root) { if (o == null) return null; var t = new OcclusionTextureInfo { Strength = Num(o, "strength", 1.0) }; t.ReadInfo(o, root); return t; }
        internal override JObject Write() { var o = WriteInfo(new JObject()); if (Strength != 1.0) o["strength"] = Strength; return o; }
    }

    public class PbrMetallicRoughness : GLTFProperty
    {
        public GLTF.Math.Color BaseColorFactor = GLTF.Math.Color.White;
        public TextureInfo BaseColorTexture, MetallicRoughnessTexture;
        public double MetallicFactor = 1.0, RoughnessFactor = 1.0;
        internal static PbrMetallicRoughness Read(JObject o, GLTFRoot root)
        {
            if (o == null) return null;
            var p = new PbrMetallicRoughness
            {
                BaseColorFactor = Color(o, "baseColorFactor", GLTF.Math.Color.White), BaseColorTexture = TextureInfo.Read(o["baseColorTexture"] as JObject, root),
                MetallicFactor = Num(o, "metallicFactor", 1.0), RoughnessFactor = Num(o, "roughnessFactor", 1.0),
                MetallicRoughnessTexture = TextureInfo.Read(o["metallicRoughnessTexture"] as JObject, root),
            };
            p.ReadProperty(o, root);
            return p;
        }
        internal JObject Write()
        {
            var o = new JObject();
            var c = BaseColorFactor;
            if (c.R != 1 || c.G != 1 || c.B != 1 || c.A != 1) o["baseColorFactor"] = Arr(c.R, c.G, c.B, c.A);
            if (BaseColorTexture != null) o["baseColorTexture"] = BaseColorTexture.Write();
            if (MetallicFactor != 1.0) o["metallicFactor"] = MetallicFactor;
            if (RoughnessFactor != 1.0) o["roughnessFactor"] = RoughnessFactor;
            if (MetallicRoughnessTexture != null) o["metallicRoughnessTexture"] = MetallicRoughnessTexture.Write();
            return WriteProperty(o);
        }
    }

    public class Material : GLTFChildOfRootProperty
    {
        public PbrMetallicRoughness PbrMetallicRoughness;
        public NormalTextureInfo NormalTexture;
        public OcclusionTextureInfo OcclusionTexture;
        public TextureInfo EmissiveTexture;
        public GLTF.Math.Color EmissiveFactor = new GLTF.Math.Color(0, 0, 0, 1);
        public AlphaMode AlphaMode = AlphaMode.OPAQUE;
        public double AlphaCutoff = 0.5;
        public bool DoubleSided;

        internal static Material Read(JObject o, GLTFRoot root)
        {
            var m = new Material
            {
                PbrMetallicRoughness = PbrMetallicRoughness.Read(o["pbrMetallicRoughness"] as JObject, root),
                NormalTexture = NormalTextureInfo.Read(o["normalTexture"] as JObject, root),
                OcclusionTexture = OcclusionTextureInfo.Read(o["occlusionTexture"] as JObject, root),
                EmissiveTexture = TextureInfo.Read(o["emissiveTexture"] as JObject, root),
                EmissiveFactor = Color(o, "emissiveFactor", new GLTF.Math.Color(0, 0, 0, 1)),
                AlphaMode = o["alphaMode"] is JToken am ? Enum.Parse<AlphaMode>((string)am) : AlphaMode.OPAQUE,
                AlphaCutoff = Num(o, "alphaCutoff", 0.5), DoubleSided = (bool?)o["doubleSided"] ?? false,
            };
            m.ReadChild(o, root);
            return m;
        }
        internal JObject Write()
        {
            var o = new JObject();
            if (PbrMetallicRoughness != null) o["pbrMetallicRoughness"] = PbrMetallicRoughness.Write();
            if (NormalTexture != null) o["normalTexture"] = NormalTexture.Write();
            if (OcclusionTexture != null) o["occlusionTexture"] = OcclusionTexture.Write();
            if (EmissiveTexture != null) o["emissiveTexture"] = EmissiveTexture.Write();
            var e = EmissiveFactor;
            if (e.R != 0 || e.G != 0 || e.B != 0) o["emissiveFactor"] = Arr(e.R, e.G, e.B);
            if (AlphaMode != AlphaMode.OPAQUE) o["alphaMode"] = AlphaMode.ToString();
            if (AlphaMode == AlphaMode.MASK && AlphaCutoff != 0.5) o["alphaCutoff"] = AlphaCutoff;
            if (DoubleSided) o["doubleSided"] = true;
            return WriteChild(o);
        }
    }

    public class MeshPrimitive : GLTFProperty
    {
        public Dictionary<string, AccessorId> Attributes = new Dictionary<string, AccessorId>();
        public AccessorId Indices;
        public MaterialId Material;
        public DrawMode Mode = DrawMode.Triangles;
        public List<Dictionary<string, AccessorId>> Targets;

        // indices 0..n-1 for a primitive drawn without an index accessor
        public static int[] GenerateTriangles(int vertCount)
        {
            var result = new int[vertCount];
            for (var i = 0; i < vertCount; i++) result[i] = i;
            return result;
        }

        static Dictionary<string, AccessorId> AttributeMap(JObject o, GLTFRoot root)
            => o.Properties().ToDictionary(p => p.Name, p => new AccessorId { Id = (int)p.Value, Root = root });

        internal static MeshPrimitive Read(JObject o, GLTFRoot root)
        {
            var p = new MeshPrimitive
            {
                Attributes = o["attributes"] is JObject a ? AttributeMap(a, root) : new Dictionary<string, AccessorId>(),
                Indices = Id<AccessorId>(o, "indices", root), Material = Id<MaterialId>(o, "material", root),
                Mode = (DrawMode)Int(o, "mode", (int)DrawMode.Triangles),
                Targets = (o["targets"] as JArray)?.Select(t => AttributeMap((JObject)t, root)).ToList(),
            };
            p.ReadProperty(o, root);
            return p;
        }
        internal JObject Write()
        {
            var o = new JObject { ["attributes"] = new JObject(Attributes.Select(kv => new JProperty(kv.Key, kv.Value.Id))) };
            Put(o, "indices", Indices);
            Put(o, "material", Material);
            if (Mode != DrawMode.Triangles) o["mode"] = (int)Mode;
            if (Targets != null) o["targets"] = new JArray(Targets.Select(t => new JObject(t.Select(kv => new JProperty(kv.Key, kv.Value.Id)))));
            return WriteProperty(o);
        }
    }

    public class Mesh : GLTFChildOfRootProperty
    {
        public List<MeshPrimitive> Primitives = new List<MeshPrimitive>();
        public List<double> Weights;
        internal static Mesh Read(JObject o, GLTFRoot root)
        {
            var m = new Mesh { Primitives = Objects(o, "primitives", p => MeshPrimitive.Read(p, root)) ?? new List<MeshPrimitive>(), Weights = (o["weights"] as JArray)?.Select(t => (double)t).ToList() };
            m.ReadChild(o, root);
            return m;
        }
        internal JObject Write()
        {
            var o = new JObject();
            Put(o, "primitives", Primitives, p => p.Write());
            if (Weights != null) o["weights"] = new JArray(Weights);
            return WriteChild(o);
        }
    }

    public class Node : GLTFChildOfRootProperty
    {
        public CameraId Camera;
        public List<NodeId> Children;
        public SkinId Skin;
        public MeshId Mesh;
        public GLTF.Math.Matrix4x4 Matrix;
        public GLTF.Math.Quaternion Rotation = GLTF.Math.Quaternion.Identity;
        public GLTF.Math.Vector3 Scale = GLTF.Math.Vector3.One, Translation = GLTF.Math.Vector3.Zero;
        public List<double> Weights;
        public bool UseTRS => Matrix == null;

        internal static Node Read(JObject o, GLTFRoot root)
        {
            var n = new Node
            {
                Camera = Id<CameraId>(o, "camera", root), Children = Ids<NodeId>(o, "children", root), Skin = Id<SkinId>(o, "skin", root), Mesh = Id<MeshId>(o, "mesh", root),
                Matrix = Floats(o, "matrix") is float[] m ? new GLTF.Math.Matrix4x4(m) : null,
                Scale = Vec3(o, "scale", GLTF.Math.Vector3.One), Translation = Vec3(o, "translation", GLTF.Math.Vector3.Zero),
                Weights = (o["weights"] as JArray)?.Select(t => (double)t).ToList(),
            };
            if (Floats(o, "rotation") is float[] r) n.Rotation = new GLTF.Math.Quaternion(r[0], r[1], r[2], r[3]);
            n.ReadChild(o, root);
            return n;
        }
        internal JObject Write()
        {
            var o = new JObject();
            Put(o, "camera", Camera);
            Put(o, "children", Children);
            Put(o, "skin", Skin);
            if (Matrix != null) o["matrix"] = Arr(Matrix.M);
            Put(o, "mesh", Mesh);
            var r = Rotation;
            if (r.X != 0 || r.Y != 0 || r.Z != 0 || r.W != 1) o["rotation"] = Arr(r.X, r.Y, r.Z, r.W);
            if (Scale.X != 1 || Scale.Y != 1 || Scale.Z != 1) o["scale"] = Arr(Scale.X, Scale.Y, Scale.Z);
            if (Translation.X != 0 || Translation.Y != 0 || Translation.Z != 0) o["translation"] = Arr(Translation.X, Translation.Y, Translation.Z);
            if (Weights != null) o["weights"] = new JArray(Weights);
            return WriteChild(o);
        }
    }

    public class Scene : GLTFChildOfRootProperty
    {
        public List<NodeId> Nodes = new List<NodeId>();
        internal static Scene Read(JObject o, GLTFRoot root) { var s = new Scene { Nodes = Ids<NodeId>(o, "nodes", root) ?? new List<NodeId>() }; s.ReadChild(o, root); return s; }
        internal JObject Write() { var o = new JObject(); Put(o, "nodes", Nodes); return WriteChild(o); }
    }

    public class Skin : GLTFChildOfRootProperty
    {
        public AccessorId InverseBindMatrices;
        public NodeId Skeleton;
        public List<NodeId> Joints = new List<NodeId>();
        internal static Skin Read(JObject o, GLTFRoot root)
        {
            var s = new Skin { InverseBindMatrices = Id<AccessorId>(o, "inverseBindMatrices", root), Skeleton = Id<NodeId>(o, "skeleton", root), Joints = Ids<NodeId>(o, "joints", root) ?? new List<NodeId>() };
            s.ReadChild(o, root);
            return s;
        }
        internal JObject Write() { var o = new JObject(); Put(o, "inverseBindMatrices", InverseBindMatrices); Put(o, "skeleton", Skeleton); Put(o, "joints", Joints); return WriteChild(o); }
    }

    public class CameraPerspective : GLTFProperty
    {
        public double AspectRatio, YFov, ZFar = double.PositiveInfinity, ZNear;
    }

    public class CameraOrthographic : GLTFProperty
    {
        public double XMag, YMag, ZFar, ZNear;
    }

    public class Camera : GLTFChildOfRootProperty
    {
        public CameraType Type;
        public CameraPerspective Perspective;
        public CameraOrthographic Orthographic;
        internal static Camera Read(JObject o, GLTFRoot root)
        {
            var c = new Camera { Type = Enum.Parse<CameraType>(Str(o, "type") ?? "perspective") };
            if (o["perspective"] is JObject p)
            {
                c.Perspective = new CameraPerspective { AspectRatio = Num(p, "aspectRatio", 0), YFov = Num(p, "yfov", 0), ZFar = Num(p, "zfar", double.PositiveInfinity), ZNear = Num(p, "znear", 0) };
                c.Perspective.ReadProperty(p, root);
            }
            if (o["orthographic"] is JObject q)
            {
                c.Orthographic = new CameraOrthographic { XMag = Num(q, "xmag", 0), YMag = Num(q, "ymag", 0), ZFar = Num(q, "zfar", 0), ZNear = Num(q, "znear", 0) };
                c.Orthographic.ReadProperty(q, root);
            }
            c.ReadChild(o, root);
            return c;
        }
        internal JObject Write()
        {
            var o = new JObject { ["type"] = Type.ToString() };
            if (Perspective is CameraPerspective p)
            {
                var j = new JObject { ["yfov"] = p.YFov, ["znear"] = p.ZNear };
                if (p.AspectRatio > 0) j["aspectRatio"] = p.AspectRatio;
                if (!double.IsInfinity(p.ZFar)) j["zfar"] = p.ZFar;
                o["perspective"] = p.WriteProperty(j);
            }
            if (Orthographic is CameraOrthographic q)
                o["orthographic"] = q.WriteProperty(new JObject { ["xmag"] = q.XMag, ["ymag"] = q.YMag, ["zfar"] = q.ZFar, ["znear"] = q.ZNear });
            return WriteChild(o);
        }
    }

    public class GLTFRoot : GLTFProperty
    {
        public List<string> ExtensionsUsed, ExtensionsRequired;
        public List<Accessor> Accessors;
        public Asset Asset = new Asset();
        public List<Buffer> Buffers;
        public List<BufferView> BufferViews;
        public List<Camera> Cameras;
        public List<Image> Images;
        public List<Material> Materials;
        public List<Mesh> Meshes;
        public List<Node> Nodes;
        public List<Sampler> Samplers;
        public SceneId Scene;
        public List<Scene> Scenes;
        public List<Skin> Skins;
        public List<GLTFTexture> Textures;
        /// <summary>
        /// Unlike UnityGLTF's GLTFRoot, which has a typed Animations list, this stub has no
        /// animation type: animations and every other top-level key missing from modelled are
        /// deep-copied in here by Deserialize and written back unchanged by ToJson.
        /// </summary>
        readonly JObject unmodelled = new JObject();

        static readonly string[] modelled =
        {
            "extensionsUsed", "extensionsRequired", "accessors", "asset", "buffers", "bufferViews", "cameras", "images", "materials",
            "meshes", "nodes", "samplers", "scene", "scenes", "skins", "textures", "extensions", "extras",
        };

        public Scene GetDefaultScene()
        {
            if (Scene != null && Scenes != null && Scene.Id >= 0 && Scene.Id < Scenes.Count) return Scenes[Scene.Id];
            return Scenes != null && Scenes.Count > 0 ? Scenes[0] : null;
        }

        // marks an extension as used by the file
        public void ImportExtension(string extensionName)
        {
            if (ExtensionsUsed == null) ExtensionsUsed = new List<string>();
            if (!ExtensionsUsed.Contains(extensionName)) ExtensionsUsed.Add(extensionName);
        }

        public static GLTFRoot Deserialize(JObject o)
        {
            var r = new GLTFRoot();
            r.ExtensionsUsed = (o["extensionsUsed"] as JArray)?.Select(t => (string)t).ToList();
            r.ExtensionsRequired = (o["extensionsRequired"] as JArray)?.Select(t => (string)t).ToList();
            r.Asset = o["asset"] is JObject a ? Asset.Read(a, r) : new Asset();
            r.Accessors = Objects(o, "accessors", x => Accessor.Read(x, r));
            r.Buffers = Objects(o, "buffers", x => Buffer.Read(x, r));
            r.BufferViews = Objects(o, "bufferViews", x => BufferView.Read(x, r));
            r.Cameras = Objects(o, "cameras", x => Camera.Read(x, r));
            r.Images = Objects(o, "images", x => Image.Read(x, r));
            r.Materials = Objects(o, "materials", x => Material.Read(x, r));
            r.Meshes = Objects(o, "meshes", x => Mesh.Read(x, r));
            r.Nodes = Objects(o, "nodes", x => Node.Read(x, r));
            r.Samplers = Objects(o, "samplers", x => Sampler.Read(x, r));
            r.Scene = Id<SceneId>(o, "scene", r);
            r.Scenes = Objects(o, "scenes", x => Schema.Scene.Read(x, r));
            r.Skins = Objects(o, "skins", x => Skin.Read(x, r));
            r.Textures = Objects(o, "textures", x => GLTFTexture.Read(x, r));
            r.ReadProperty(o, r);
            foreach (var p in o.Properties()) if (!modelled.Contains(p.Name)) r.unmodelled[p.Name] = p.Value.DeepClone();
            return r;
        }

        public JObject ToJson()
        {
            var o = new JObject();
            if (ExtensionsUsed != null && ExtensionsUsed.Count > 0) o["extensionsUsed"] = new JArray(ExtensionsUsed);
            if (ExtensionsRequired != null && ExtensionsRequired.Count > 0) o["extensionsRequired"] = new JArray(ExtensionsRequired);
            Put(o, "accessors", Accessors, x => x.Write());
            o["asset"] = (Asset ?? new Asset()).Write();
            Put(o, "buffers", Buffers, x => x.Write());
            Put(o, "bufferViews", BufferViews, x => x.Write());
            Put(o, "cameras", Cameras, x => x.Write());
            Put(o, "images", Images, x => x.Write());
            Put(o, "materials", Materials, x => x.Write());
            Put(o, "meshes", Meshes, x => x.Write());
            Put(o, "nodes", Nodes, x => x.Write());
            Put(o, "samplers", Samplers, x => x.Write());
            Put(o, "scene", Scene);
            Put(o, "scenes", Scenes, x => x.Write());
            Put(o, "skins", Skins, x => x.Write());
            Put(o, "textures", Textures, x => x.Write());
            foreach (var p in unmodelled.Properties()) o[p.Name] = p.Value.DeepClone();
            return WriteProperty(o);
        }

        public void Serialize(TextWriter textWriter)
        {
            using (var w = new JsonTextWriter(textWriter) { CloseOutput = false }) ToJson().WriteTo(w);
        }
    }
}
