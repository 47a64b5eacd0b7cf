// Stand-in for TriLib 1.x (model loading through assimp): AssetLoader.LoadFromFile, AssetLoaderOptions,
// AssimpPostProcessSteps and AssimpInterop.aiNode_GetName, on top of Debian's libassimp (libassimp5).
// A file is imported with aiImportFile and its node tree becomes GameObjects (names, local transforms
// mirrored into Unity's left-handed space), each node's meshes a Mesh with MeshFilter and MeshRenderer
// (positions, normals, first UV set and colours, triangles), each material a Standard material with the
// file's diffuse colour. Textures are not loaded (no art here).
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TriLib
{
    [Flags]
    public enum AssimpPostProcessSteps : uint
    {
        Nothing = 0, CalcTangentSpace = 0x1, JoinIdenticalVertices = 0x2, MakeLeftHanded = 0x4, Triangulate = 0x8,
        RemoveComponent = 0x10, GenNormals = 0x20, GenSmoothNormals = 0x40, SplitLargeMeshes = 0x80, PreTransformVertices = 0x100,
        LimitBoneWeights = 0x200, ValidateDataStructure = 0x400, ImproveCacheLocality = 0x800, RemoveRedundantMaterials = 0x1000,
        FixInfacingNormals = 0x2000, SortByPType = 0x8000, FindDegenerates = 0x10000, FindInvalidData = 0x20000, GenUVCoords = 0x40000,
        TransformUVCoords = 0x80000, FindInstances = 0x100000, OptimizeMeshes = 0x200000, OptimizeGraph = 0x400000, FlipUVs = 0x800000,
        FlipWindingOrder = 0x1000000,
    }

    public class AssetLoaderOptions : ScriptableObject
    {
        /// <summary>
        /// None of these switches changes anything here: animations, cameras, lights and avatars
        /// are never loaded, and materials are never cutout or alpha materials, whatever the flags
        /// say. ApplyAlphaMaterials only decides whether the diffuse alpha is kept.
        /// </summary>
        public bool DontLoadAnimations, DontLoadCameras, DontGenerateAvatar, UseCutoutMaterials = true, DontLoadLights, ApplyAlphaMaterials = true;
        public bool UseStandardSpecularMaterial;
        public Vector3 RotationAngles;
        public float Scale = 1f;
        public AssimpPostProcessSteps PostProcessSteps = AssimpPostProcessSteps.Triangulate | AssimpPostProcessSteps.JoinIdenticalVertices
            | AssimpPostProcessSteps.GenSmoothNormals | AssimpPostProcessSteps.SortByPType;

        public static AssetLoaderOptions CreateInstance() => CreateInstance<AssetLoaderOptions>();
    }

    // the libassimp calls and the struct offsets of assimp 5 (64-bit)
    public static class AssimpInterop
    {
        const string Lib = "libassimp.so.5";
        [DllImport(Lib)] internal static extern IntPtr aiImportFile(string file, uint flags);
        [DllImport(Lib)] internal static extern void aiReleaseImport(IntPtr scene);
        [DllImport(Lib)] internal static extern IntPtr aiGetErrorString();
        [DllImport(Lib)] internal static extern int aiGetMaterialColor(IntPtr material, string key, uint type, uint index, out AiColor4D color);
        [DllImport(Lib)] internal static extern int aiGetMaterialString(IntPtr material, string key, uint type, uint index, IntPtr aiString);

        [StructLayout(LayoutKind.Sequential)] internal struct AiColor4D { public float r, g, b, a; }

        internal const int SceneRoot = 8, SceneNumMeshes = 16, SceneMeshes = 24, SceneNumMaterials = 32, SceneMaterials = 40;
        internal const int NodeTransform = 1028, NodeNumChildren = 1104, NodeChildren = 1112, NodeNumMeshes = 1120, NodeMeshes = 1128;
        internal const int MeshNumVertices = 4, MeshNumFaces = 8, MeshVertices = 16, MeshNormals = 24, MeshColors = 48, MeshUVs = 112, MeshFaces = 208, MeshMaterial = 232, MeshName = 236;
        internal const int AiStringSize = 1028, FaceSize = 16;

        // an aiString: a 32-bit length, then the UTF-8 bytes
        internal static string ReadAiString(IntPtr s)
        {
            var length = Marshal.ReadInt32(s);
            if (length <= 0) return "";
            var bytes = new byte[Math.Min(length, AiStringSize - 4)];
            Marshal.Copy(s + 4, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }

        public static string aiNode_GetName(IntPtr node) => node == IntPtr.Zero ? null : ReadAiString(node);
    }

    public class AssetLoader
    {
        public GameObject LoadFromFile(string filename, AssetLoaderOptions options = null, GameObject wrapperGameObject = null)
        {
            options = options ? options : AssetLoaderOptions.CreateInstance();
            var scene = AssimpInterop.aiImportFile(filename, (uint)options.PostProcessSteps);
            if (scene == IntPtr.Zero) throw new Exception("Error loading asset. Assimp returns: " + Marshal.PtrToStringUTF8(AssimpInterop.aiGetErrorString()));
            try
            {
                var materials = LoadMaterials(scene, options);
                var root = LoadNode(Marshal.ReadIntPtr(scene + AssimpInterop.SceneRoot), scene, materials);
                if (wrapperGameObject) root.transform.SetParent(wrapperGameObject.transform, false);
                root.transform.localRotation = Quaternion.Euler(options.RotationAngles) * root.transform.localRotation;
                root.transform.localScale *= options.Scale;
                return wrapperGameObject ? wrapperGameObject : root;
            }
            finally { AssimpInterop.aiReleaseImport(scene); }
        }

        static Material[] LoadMaterials(IntPtr scene, AssetLoaderOptions options)
        {
            var count = Marshal.ReadInt32(scene + AssimpInterop.SceneNumMaterials);
            var list = Marshal.ReadIntPtr(scene + AssimpInterop.SceneMaterials);
            var result = new Material[count];
            var name = Marshal.AllocHGlobal(AssimpInterop.AiStringSize);
            try
            {
                for (var i = 0; i < count; i++)
                {
                    var m = Marshal.ReadIntPtr(list + i * IntPtr.Size);
                    var mat = new Material(Shader.Find(options.UseStandardSpecularMaterial ? "Standard (Specular setup)" : "Standard"));
                    Marshal.WriteInt32(name, 0);
                    if (AssimpInterop.aiGetMaterialString(m, "?mat.name", 0, 0, name) == 0) mat.name = AssimpInterop.ReadAiString(name);
                    if (AssimpInterop.aiGetMaterialColor(m, "$clr.diffuse", 0, 0, out var diffuse) == 0)
                        mat.color = new Color(diffuse.r, diffuse.g, diffuse.b, options.ApplyAlphaMaterials ? diffuse.a : 1f);
                    result[i] = mat;
                }
            }
            finally { Marshal.FreeHGlobal(name); }
            return result;
        }

        GameObject LoadNode(IntPtr node, IntPtr scene, Material[] materials)
        {
            var go = new GameObject(AssimpInterop.aiNode_GetName(node));
            // aiMatrix4x4 is row-major; mirrored on X for Unity's handedness
            var m = new Matrix4x4();
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    m[r, c] = BitConverter.Int32BitsToSingle(Marshal.ReadInt32(node + AssimpInterop.NodeTransform + (r * 4 + c) * 4));
            var mirror = Matrix4x4.Scale(new Vector3(-1, 1, 1));
            m = mirror * m * mirror;
            go.transform.localPosition = m.GetPosition();
            Vector3 x = m.GetColumn(0), y = m.GetColumn(1), z = m.GetColumn(2);
            go.transform.localScale = new Vector3(Vector3.Dot(Vector3.Cross(x, y), z) < 0 ? -x.magnitude : x.magnitude, y.magnitude, z.magnitude);
            if (z.sqrMagnitude > 0 && y.sqrMagnitude > 0) go.transform.localRotation = Quaternion.LookRotation(z, y);

            var meshCount = Marshal.ReadInt32(node + AssimpInterop.NodeNumMeshes);
            var meshIndices = Marshal.ReadIntPtr(node + AssimpInterop.NodeMeshes);
            var sceneMeshes = Marshal.ReadIntPtr(scene + AssimpInterop.SceneMeshes);
            for (var i = 0; i < meshCount; i++)
            {
                var mesh = Marshal.ReadIntPtr(sceneMeshes + Marshal.ReadInt32(meshIndices + i * 4) * IntPtr.Size);
                var target = go;
                if (meshCount > 1)
                {
                    target = new GameObject(go.name + "_" + i);
                    target.transform.SetParent(go.transform, false);
                }
                // Every mesh gets a plain MeshFilter and MeshRenderer. Bones and blend shapes are
                // not read, so no SkinnedMeshRenderer is made, unlike TriLib, which skins meshes
                // that have bones.
                target.AddComponent<MeshFilter>().sharedMesh = LoadMesh(mesh);
                var material = Marshal.ReadInt32(mesh + AssimpInterop.MeshMaterial);
                target.AddComponent<MeshRenderer>().sharedMaterial = material >= 0 && material < materials.Length ? materials[material] : null;
            }

            var childCount = Marshal.ReadInt32(node + AssimpInterop.NodeNumChildren);
            var children = Marshal.ReadIntPtr(node + AssimpInterop.NodeChildren);
            for (var i = 0; i < childCount; i++)
                LoadNode(Marshal.ReadIntPtr(children + i * IntPtr.Size), scene, materials).transform.SetParent(go.transform, false);
            return go;
        }

        static Vector3[] Vectors(IntPtr p, int count, bool mirror)
        {
            var v = new float[count * 3];
            Marshal.Copy(p, v, 0, v.Length);
            var result = new Vector3[count];
            for (var i = 0; i < count; i++) result[i] = new Vector3(mirror ? -v[3 * i] : v[3 * i], v[3 * i + 1], v[3 * i + 2]);
            return result;
        }

        static Mesh LoadMesh(IntPtr m)
        {
            var mesh = new Mesh { name = AssimpInterop.ReadAiString(m + AssimpInterop.MeshName) };
            var count = Marshal.ReadInt32(m + AssimpInterop.MeshNumVertices);
            if (count > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = Vectors(Marshal.ReadIntPtr(m + AssimpInterop.MeshVertices), count, true);
            var normals = Marshal.ReadIntPtr(m + AssimpInterop.MeshNormals);
            if (normals != IntPtr.Zero) mesh.normals = Vectors(normals, count, true);
            var uv = Marshal.ReadIntPtr(m + AssimpInterop.MeshUVs);
            if (uv != IntPtr.Zero)
            {
                var uvw = Vectors(uv, count, false);
                mesh.uv = Array.ConvertAll(uvw, v => new Vector2(v.x, v.y));
            }
            var colors = Marshal.ReadIntPtr(m + AssimpInterop.MeshColors);
            if (colors != IntPtr.Zero)
            {
                var c = new float[count * 4];
                Marshal.Copy(colors, c, 0, c.Length);
                var result = new Color[count];
                for (var i = 0; i < count; i++) result[i] = new Color(c[4 * i], c[4 * i + 1], c[4 * i + 2], c[4 * i + 3]);
                mesh.colors = result;
            }
            // triangles only (points and lines are left out), wound the other way for the mirror
            var faceCount = Marshal.ReadInt32(m + AssimpInterop.MeshNumFaces);
            var faces = Marshal.ReadIntPtr(m + AssimpInterop.MeshFaces);
            var tris = new System.Collections.Generic.List<int>(faceCount * 3);
            for (var f = 0; f < faceCount; f++)
            {
                var face = faces + f * AssimpInterop.FaceSize;
                if (Marshal.ReadInt32(face) != 3) continue;
                var idx = Marshal.ReadIntPtr(face + 8);
                tris.Add(Marshal.ReadInt32(idx));
                tris.Add(Marshal.ReadInt32(idx + 8));
                tris.Add(Marshal.ReadInt32(idx + 4));
            }
            mesh.triangles = tris.ToArray();
            if (normals == IntPtr.Zero) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
