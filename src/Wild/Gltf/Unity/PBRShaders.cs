/*
 * Identifies the glTF shaders by name and switches a material between opaque, alpha-tested and
 * alpha-blended drawing. SetupMaterialWithBlendMode writes the render-type tag, blend factors,
 * depth writes, the two keywords and the render queue, then stores the mode in _Mode, which
 * GetGLTFBlendMode reads back. The mock class repeats the same steps on its own material type and
 * reuses the constants here, so both produce the same settings.
 */
using UnityEngine;

namespace Wild.Gltf.Unity
{
	// The glTF shaders (metallic-roughness, specular-glossiness, unlit), their property names and how a blend mode
	// is set up on a material of theirs (render type, blending, depth writes, keywords, render queue; _Mode keeps it).
	public static class PBRShaders
	{
		public const string pbrMetallicGlossinessName = "GLTF/PbrMetallicRoughness";
		public const string pbrSpecularGlossinessName = "GLTF/PbrSpecularGlossiness";
		public const string unlitName = "GLTF/Unlit";

		/// <summary>
		/// Shader.Find runs on every get and returns null when the shader is not in the build.
		/// </summary>
		public static Shader pbrMetallicGlossiness => Shader.Find(pbrMetallicGlossinessName);
		public static Shader pbrSpecularGlossiness => Shader.Find(pbrSpecularGlossinessName);
		public static Shader unlit => Shader.Find(unlitName);

		public const string modeParam = "_Mode";
		public const string emissionMapParam = "_EmissionMap";
		public const string emissionColorParam = "_EmissionColor";
		/// <summary>
		/// Looked up once, when the class is initialized.
		/// </summary>
		public static readonly int emissionMapParamId = Shader.PropertyToID(emissionMapParam);
		public static readonly int emissionColorParamId = Shader.PropertyToID(emissionColorParam);

		public static bool IsGLTFPbr(Material material)
		{
			// A material without a shader has a null name and so matches none of the three.
			string name = material.shader ? material.shader.name : null;
			return name == pbrMetallicGlossinessName || name == pbrSpecularGlossinessName || name == unlitName;
		}

		public static GLTFBlendMode GetGLTFBlendMode(Material material)
		{
			// A material whose shader has no _Mode property counts as Opaque.
			return material.HasProperty(modeParam) ? (GLTFBlendMode)material.GetInt(modeParam) : GLTFBlendMode.Opaque;
		}

		public static void SetupMaterialWithBlendMode(Material material, GLTFBlendMode blendMode)
		{
			switch (blendMode)
			{
				case GLTFBlendMode.Opaque:
					material.SetOverrideTag("RenderType", "Opaque");
					// Factors One and Zero: the fragment replaces whatever is behind it.
					material.SetInt("_SrcBlend", BlendOne);
					material.SetInt("_DstBlend", BlendZero);
					material.SetInt("_ZWrite", 1);
					material.DisableKeyword("_ALPHATEST_ON");
					material.DisableKeyword("_ALPHABLEND_ON");
					material.renderQueue = QueueGeometry;
					break;
				case GLTFBlendMode.Mask:
					material.SetOverrideTag("RenderType", "TransparentCutout");
					material.SetInt("_SrcBlend", BlendOne);
					material.SetInt("_DstBlend", BlendZero);
					material.SetInt("_ZWrite", 1);
					// Mask writes depth as Opaque does but turns on alpha testing, and queue 2450
					// draws it after opaque geometry at 2000.
					material.EnableKeyword("_ALPHATEST_ON");
					material.DisableKeyword("_ALPHABLEND_ON");
					material.renderQueue = QueueAlphaTest;
					break;
				case GLTFBlendMode.Blend:
					material.SetOverrideTag("RenderType", "Transparent");
					// Factors for alpha blending, src * alpha + dst * (1 - alpha). Depth is not
					// written, so surfaces behind stay visible, and queue 3000 draws this after
					// both other modes.
					material.SetInt("_SrcBlend", BlendSrcAlpha);
					material.SetInt("_DstBlend", BlendOneMinusSrcAlpha);
					material.SetInt("_ZWrite", 0);
					material.DisableKeyword("_ALPHATEST_ON");
					material.EnableKeyword("_ALPHABLEND_ON");
					material.renderQueue = QueueTransparent;
					break;
			}
			// Written after the switch, so GetGLTFBlendMode returns the mode just set up.
			material.SetInt(modeParam, (int)blendMode);
		}

		// UnityEngine.Rendering.BlendMode and RenderQueue values
		internal const int BlendZero = 0, BlendOne = 1, BlendSrcAlpha = 5, BlendOneMinusSrcAlpha = 10;
		/// <summary>
		/// Lower queues draw first: geometry, then alpha-tested, then transparent.
		/// </summary>
		internal const int QueueGeometry = 2000, QueueAlphaTest = 2450, QueueTransparent = 3000;
	}
}

namespace Wild.Gltf.Mock
{
	using Unity = Wild.Gltf.Unity;

	// PBRShaders.SetupMaterialWithBlendMode for the worker-side mock materials (made into Unity ones later).
	public static class PBRShaders
	{
		/// <summary>
		/// The same steps in the same order as the Unity version; only the material type differs.
		/// </summary>
		public static void SetupMaterialWithBlendMode(global::Wild.Mock.Unity.Material material, GLTFBlendMode blendMode)
		{
			switch (blendMode)
			{
				case GLTFBlendMode.Opaque:
					material.SetOverrideTag("RenderType", "Opaque");
					material.SetInt("_SrcBlend", Unity.PBRShaders.BlendOne);
					material.SetInt("_DstBlend", Unity.PBRShaders.BlendZero);
					material.SetInt("_ZWrite", 1);
					material.DisableKeyword("_ALPHATEST_ON");
					material.DisableKeyword("_ALPHABLEND_ON");
					material.renderQueue = Unity.PBRShaders.QueueGeometry;
					break;
				case GLTFBlendMode.Mask:
					material.SetOverrideTag("RenderType", "TransparentCutout");
					material.SetInt("_SrcBlend", Unity.PBRShaders.BlendOne);
					material.SetInt("_DstBlend", Unity.PBRShaders.BlendZero);
					material.SetInt("_ZWrite", 1);
					material.EnableKeyword("_ALPHATEST_ON");
					material.DisableKeyword("_ALPHABLEND_ON");
					material.renderQueue = Unity.PBRShaders.QueueAlphaTest;
					break;
				case GLTFBlendMode.Blend:
					material.SetOverrideTag("RenderType", "Transparent");
					material.SetInt("_SrcBlend", Unity.PBRShaders.BlendSrcAlpha);
					material.SetInt("_DstBlend", Unity.PBRShaders.BlendOneMinusSrcAlpha);
					material.SetInt("_ZWrite", 0);
					material.DisableKeyword("_ALPHATEST_ON");
					material.EnableKeyword("_ALPHABLEND_ON");
					material.renderQueue = Unity.PBRShaders.QueueTransparent;
					break;
			}
			material.SetInt(Unity.PBRShaders.modeParam, (int)blendMode);
		}
	}
}
