/*
 * Extends IUniformMap with two internal property sets, one for specular-glossiness and one for
 * unlit. Each texture property comes with an integer texture-coordinate index and a color or
 * scalar factor, all readable and writable.
 */
using UnityEngine;

namespace UnityGLTF
{
	internal interface ISpecGlossUniformMap : IUniformMap
	{
		float GlossinessFactor { get; set; }
		UnityEngine.Vector3 SpecularFactor { get; set; }
		int SpecularGlossinessTexCoord { get; set; }
		UnityEngine.Texture SpecularGlossinessTexture { get; set; }
		UnityEngine.Color DiffuseFactor { get; set; }
		int DiffuseTexCoord { get; set; }
		UnityEngine.Texture DiffuseTexture { get; set; }
	}

	internal interface IUnlitUniformMap : IUniformMap
	{
		UnityEngine.Color BaseColorFactor { get; set; }
		int BaseColorTexCoord { get; set; }
		UnityEngine.Texture BaseColorTexture { get; set; }
	}
}
