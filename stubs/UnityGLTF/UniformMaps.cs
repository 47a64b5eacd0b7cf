// Stand-in for UnityGLTF's material uniform maps (IUniformMap, IMetalRoughUniformMap and the
// MetalRough/SpecGloss/Unlit maps): each wraps a Material on the matching GLTF shader and stores the glTF
// material values in the shader's properties and keywords (alpha mode, culling, textures, factors).
// The spec-gloss and unlit interfaces (ISpecGlossUniformMap, IUnlitUniformMap) are the project's own copy
// (unity/Library/PackageCache/…/UnityGLTF/UniformMapHolder.cs, internal there), so the maps here carry
// their members without naming them.
using UnityEngine;
using AlphaMode = GLTF.Schema.AlphaMode;

namespace UnityGLTF
{
    public interface IUniformMap
    {
        Material Material { get; }
        string Name { get; set; }
        Texture NormalTexture { get; set; }
        int NormalTexCoord { get; set; }
        double NormalTexScale { get; set; }
        Texture OcclusionTexture { get; set; }
        int OcclusionTexCoord { get; set; }
        double OcclusionTexStrength { get; set; }
        Texture EmissiveTexture { get; set; }
        int EmissiveTexCoord { get; set; }
        Color EmissiveFactor { get; set; }
        AlphaMode AlphaMode { get; set; }
        double AlphaCutoff { get; set; }
        bool DoubleSided { get; set; }
        bool VertexColorsEnabled { get; set; }
    }

    public interface IMetalRoughUniformMap : IUniformMap
    {
        Texture BaseColorTexture { get; set; }
        int BaseColorTexCoord { get; set; }
        Color BaseColorFactor { get; set; }
        Texture MetallicRoughnessTexture { get; set; }
        int MetallicRoughnessTexCoord { get; set; }
        double MetallicFactor { get; set; }
        double RoughnessFactor { get; set; }
    }

    public abstract class StandardMap : IUniformMap
    {
        protected readonly Material material;
        AlphaMode alphaMode = AlphaMode.OPAQUE;
        bool doubleSided, vertexColors;

        /// <summary>
        /// maxLOD is ignored here and Shader.Find's result is not checked; the real UnityGLTF sets
        /// the found shader's maximumLOD to maxLOD and throws ShaderNotFoundException when the
        /// shader is not found.
        /// </summary>
        protected StandardMap(string shaderName, int maxLOD)
        {
            material = new Material(Shader.Find(shaderName));
            AlphaMode = AlphaMode.OPAQUE;
            DoubleSided = false;
        }

        public Material Material => material;
        public string Name { get => material.name; set => material.name = value ?? ""; }
        public int NormalTexCoord { get; set; }
        public int OcclusionTexCoord { get; set; }
        public int EmissiveTexCoord { get; set; }

        protected void SetTexture(string property, string keyword, Texture value)
        {
            material.SetTexture(property, value);
            if (keyword == null) return;
            if (value) material.EnableKeyword(keyword); else material.DisableKeyword(keyword);
        }

        public Texture NormalTexture { get => material.GetTexture("_BumpMap"); set => SetTexture("_BumpMap", "_NORMALMAP", value); }
        public double NormalTexScale { get => material.GetFloat("_BumpScale"); set => material.SetFloat("_BumpScale", (float)value); }
        public Texture OcclusionTexture { get => material.GetTexture("_OcclusionMap"); set => SetTexture("_OcclusionMap", null, value); }
        public double OcclusionTexStrength { get => material.GetFloat("_OcclusionStrength"); set => material.SetFloat("_OcclusionStrength", (float)value); }
        public Texture EmissiveTexture { get => material.GetTexture("_EmissionMap"); set => SetTexture("_EmissionMap", "_EMISSION", value); }
        public Color EmissiveFactor
        {
            get => material.GetColor("_EmissionColor");
            set
            {
                material.SetColor("_EmissionColor", value);
                if (value != Color.clear && value != Color.black) material.EnableKeyword("_EMISSION");
            }
        }
        public double AlphaCutoff { get => material.GetFloat("_Cutoff"); set => material.SetFloat("_Cutoff", (float)value); }

        // blend state and queue as UnityGLTF sets them; _Mode holds the GLTF blend mode (0 opaque, 1 mask, 2 blend)
        public AlphaMode AlphaMode
        {
            get => alphaMode;
            set
            {
                alphaMode = value;
                material.SetFloat("_Mode", (float)value);
                var blend = value == AlphaMode.BLEND;
                material.SetInt("_SrcBlend", blend ? 5 : 1);       // SrcAlpha : One
                material.SetInt("_DstBlend", blend ? 10 : 0);      // OneMinusSrcAlpha : Zero
                material.SetInt("_ZWrite", blend ? 0 : 1);
                if (value == AlphaMode.MASK) material.EnableKeyword("_ALPHATEST_ON"); else material.DisableKeyword("_ALPHATEST_ON");
                if (blend) material.EnableKeyword("_ALPHABLEND_ON"); else material.DisableKeyword("_ALPHABLEND_ON");
                material.renderQueue = blend ? 3000 : value == AlphaMode.MASK ? 2450 : 2000;
            }
        }
        public bool DoubleSided
        {
            get => doubleSided;
            set { doubleSided = value; material.SetInt("_Cull", value ? 0 : 2); } // CullMode.Off : Back
        }
        public bool VertexColorsEnabled
        {
            get => vertexColors;
            set { vertexColors = value; if (value) material.EnableKeyword("VERTEX_COLOR_ON"); else material.DisableKeyword("VERTEX_COLOR_ON"); }
        }
    }

    public class MetalRoughMap : StandardMap, IMetalRoughUniformMap
    {
        public MetalRoughMap(int MaxLOD = 1000) : base("GLTF/PbrMetallicRoughness", MaxLOD) { }
        public MetalRoughMap(string customShaderName, int MaxLOD = 1000) : base(customShaderName, MaxLOD) { }

        public int BaseColorTexCoord { get; set; }
        public int MetallicRoughnessTexCoord { get; set; }
        public Texture BaseColorTexture { get => material.GetTexture("_MainTex"); set => SetTexture("_MainTex", null, value); }
        public Color BaseColorFactor { get => material.GetColor("_Color"); set => material.SetColor("_Color", value); }
        public Texture MetallicRoughnessTexture { get => material.GetTexture("_MetallicGlossMap"); set => SetTexture("_MetallicGlossMap", "_METALLICGLOSSMAP", value); }
        public double MetallicFactor { get => material.GetFloat("_Metallic"); set => material.SetFloat("_Metallic", (float)value); }
        public double RoughnessFactor { get => material.GetFloat("_Roughness"); set => material.SetFloat("_Roughness", (float)value); }
    }

    public class SpecGlossMap : StandardMap, ISpecGlossUniformMap
    {
        public SpecGlossMap(int MaxLOD = 1000) : base("GLTF/PbrSpecularGlossiness", MaxLOD) { }
        public SpecGlossMap(string customShaderName, int MaxLOD = 1000) : base(customShaderName, MaxLOD) { }

        public int DiffuseTexCoord { get; set; }
        public int SpecularGlossinessTexCoord { get; set; }
        public Texture DiffuseTexture { get => material.GetTexture("_MainTex"); set => SetTexture("_MainTex", null, value); }
        public Color DiffuseFactor { get => material.GetColor("_Color"); set => material.SetColor("_Color", value); }
        public Texture SpecularGlossinessTexture { get => material.GetTexture("_SpecGlossMap"); set => SetTexture("_SpecGlossMap", "_SPECGLOSSMAP", value); }
        public Vector3 SpecularFactor { get => (Vector4)material.GetColor("_SpecColor"); set => material.SetColor("_SpecColor", new Color(value.x, value.y, value.z, 1f)); }
        public float GlossinessFactor { get => material.GetFloat("_Glossiness"); set => material.SetFloat("_Glossiness", value); }
    }

    public class UnlitMap : StandardMap, IUnlitUniformMap
    {
        public UnlitMap(int MaxLOD = 1000) : base("GLTF/Unlit", MaxLOD) { }
        public UnlitMap(string customShaderName, int MaxLOD = 1000) : base(customShaderName, MaxLOD) { }

        public int BaseColorTexCoord { get; set; }
        public Texture BaseColorTexture { get => material.GetTexture("_MainTex"); set => SetTexture("_MainTex", null, value); }
        public Color BaseColorFactor { get => material.GetColor("_Color"); set => material.SetColor("_Color", value); }
    }
}
