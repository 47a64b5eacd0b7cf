// Stand-in for UnityEngine's renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, SpriteRenderer, LineRenderer,
// TrailRenderer), MeshFilter, Light, Skybox, LODGroup, TextMesh and ParticleSystem: nothing is drawn; materials,
// settings and property blocks are kept, and bounds are computed from the mesh/sprite/points and the transform.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] sharedMaterialsValue = Array.Empty<Material>();
        bool[] instanced = Array.Empty<bool>(); // which slots hold this renderer's own copy (made by .material)
        MaterialPropertyBlock block;
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        /// <summary>
        /// Unity sets isVisible only while some camera sees the renderer. This stub has no cameras,
        /// so it reports true whenever the renderer is enabled and its GameObject is active in the
        /// hierarchy, even when the object lies off every screen.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }

        public Material sharedMaterial
        {
            get => sharedMaterialsValue.Length > 0 ? sharedMaterialsValue[0] : null;
            set
            {
                if (sharedMaterialsValue.Length == 0) { sharedMaterialsValue = new Material[1]; instanced = new bool[1]; }
                sharedMaterialsValue[0] = value;
                instanced[0] = false;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])sharedMaterialsValue.Clone();
            set { sharedMaterialsValue = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); instanced = new bool[sharedMaterialsValue.Length]; }
        }
        // the first use gives this renderer its own copy of the shared material, as Unity does
        public Material material
        {
            get => Instance(0);
            set => sharedMaterial = value;
        }
        public Material[] materials
        {
            get { for (var i = 0; i < sharedMaterialsValue.Length; i++) Instance(i); return (Material[])sharedMaterialsValue.Clone(); }
            set => sharedMaterials = value;
        }
        Material Instance(int i)
        {
            if (i >= sharedMaterialsValue.Length || sharedMaterialsValue[i] == null) return null;
            if (!instanced[i])
            {
                var copy = new Material(sharedMaterialsValue[i]);
                copy.name = sharedMaterialsValue[i].name + " (Instance)";
                sharedMaterialsValue[i] = copy;
                instanced[i] = true;
            }
            return sharedMaterialsValue[i];
        }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.Copy();
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { if (properties == null) blocks.Remove(materialIndex); else blocks[materialIndex] = properties.Copy(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) dest.properties.CopyFrom(block.properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            dest.Clear();
            if (blocks.TryGetValue(materialIndex, out var b)) dest.properties.CopyFrom(b.properties);
        }

        // the renderer's geometry in its own space; a renderer without geometry is a point at its position
        internal virtual Bounds? LocalGeometry => null;
        public Bounds localBounds => LocalGeometry ?? new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds
        {
            get
            {
                var local = LocalGeometry;
                if (local == null || transform == null) return new Bounds(transform != null ? transform.position : Vector3.zero, Vector3.zero);
                return TransformBounds(local.Value, transform.localToWorldMatrix);
            }
        }

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            var center = m.MultiplyPoint3x4(b.center);
            var e = b.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(center, ext * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds? LocalGeometry { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh ? f.sharedMesh.bounds : (Bounds?)null; } }
    }

    public sealed class MeshFilter : Component
    {
        Mesh meshValue;
        bool own;
        public Mesh sharedMesh { get => meshValue; set { meshValue = value; own = false; } }
        // the first read gives this filter its own copy of the shared mesh (a new mesh where none is set), as Unity does
        public Mesh mesh
        {
            get
            {
                if (meshValue == null) { meshValue = new Mesh(); own = true; }
                if (!own)
                {
                    var copy = (Mesh)Instantiate(meshValue);
                    copy.name = meshValue.name + " Instance";
                    meshValue = copy;
                    own = true;
                }
                return meshValue;
            }
            set { meshValue = value; own = true; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> blendShapeWeights = new Dictionary<int, float>();
        public Mesh sharedMesh { get; set; }
        Bounds? localBoundsValue;
        public new Bounds localBounds { get => localBoundsValue ?? (sharedMesh ? sharedMesh.bounds : default); set => localBoundsValue = value; }
        internal override Bounds? LocalGeometry => localBoundsValue ?? (sharedMesh ? sharedMesh.bounds : (Bounds?)null);
        public void SetBlendShapeWeight(int index, float value) => blendShapeWeights[index] = value;
        // no skinning is run: the baked mesh is the bind-pose mesh
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// The weights stored by SetBlendShapeWeight and the useScale flag are both ignored here.
        /// Unity bakes the weighted blend shapes into the result and uses the transform's scale
        /// only when useScale is true.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (!sharedMesh) return;
            mesh.Clear();
            mesh.indexFormat = sharedMesh.indexFormat;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.tangents = sharedMesh.tangents;
            mesh.colors = sharedMesh.colors;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (var i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetIndices(sharedMesh.GetIndices(i, false), sharedMesh.GetTopology(i), i, false, (int)sharedMesh.GetBaseVertex(i));
            mesh.RecalculateBounds();
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; }
        internal override Bounds? LocalGeometry => sprite ? sprite.bounds : (Bounds?)null;
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = Array.Empty<Vector3>();
        public int positionCount { get => points.Length; set { var p = points; Array.Resize(ref p, Math.Max(0, value)); points = p; } }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError($"LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { if (positions == null) return; for (var i = 0; i < Math.Min(positions.Length, points.Length); i++) points[i] = positions[i]; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        internal override Bounds? LocalGeometry => points.Length == 0 || useWorldSpace ? (Bounds?)null : PointBounds(points);
        // world-space lines have their bounds in world space
        public new Bounds bounds => points.Length > 0 && useWorldSpace ? PointBounds(points) : base.bounds;
        static Bounds PointBounds(Vector3[] p)
        {
            var b = new Bounds(p[0], Vector3.zero);
            foreach (var v in p) b.Encapsulate(v);
            return b;
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float shadowBias { get; set; } = 0.05f;
        public int cullingMask { get; set; } = -1;
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] lods = Array.Empty<LOD>();
        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; }
        public float size { get; set; } = 1f;
        public void SetLODs(LOD[] value)
        {
            for (var i = 1; i < value.Length; i++)
                if (value[i].screenRelativeTransitionHeight > value[i - 1].screenRelativeTransitionHeight)
                    Debug.LogError("SetLODs: Attempting to set LOD where the screen relative size is greater then or equal to a higher detail LOD level.");
            lods = (LOD[])value.Clone();
            RecalculateBounds();
        }
        // the group's size and centre enclose its renderers, in its own space
        public void RecalculateBounds()
        {
            var rs = lods.Where(l => l.renderers != null).SelectMany(l => l.renderers).Where(r => r).ToArray();
            if (rs.Length == 0) return;
            var b = rs[0].bounds;
            foreach (var r in rs.Skip(1)) b.Encapsulate(r.bounds);
            var local = Renderer.TransformBounds(b, transform.worldToLocalMatrix);
            size = Math.Max(local.size.x, Math.Max(local.size.y, local.size.z));
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        Particle[] particles = Array.Empty<Particle>();
        // nothing simulates or draws them; the particles set are kept
        public void SetParticles(Particle[] particles, int size) => this.particles = particles.Take(size).ToArray();
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
