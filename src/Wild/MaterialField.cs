/*
 * Base for the material property editors. It maps each ShaderProperty to a shader property name,
 * records the current material, and decides whether the field applies to the material's shader
 * type. An optional keyword can be toggled on that material. Subclasses call base.SetMaterial
 * first and then rely on isApplicable and key.
 */
using System;
using AdvancedColorPicker;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Wild.Assets;
using Wild.Unity;
using static TMPro.TMP_Dropdown;
using Color = UnityEngine.Color;

namespace Wild
{
	public abstract class MaterialField
	{
		public enum ShaderProperty
		{
			metallic_float,
			roughness_float,
			normal_float,
			ao_float,
			diffuse_texture,
			metallic_roughness_texture,
			normal_texture,
			ao_texture,
			diffuse_color,
			emission_color,
			glossiness_float,
			specular_gloss_texture,
			specularity_color,
			emission_texture,
			transparency_float,

		}

		/// <summary>
		/// A field's shaderType is a mask of the shader types it supports. ALL is -1, which sets
		/// every bit.
		/// </summary>
		[Flags]
		public enum ShaderType // 2^n
		{
			NONE = 0,
			SPEC = 1 << 0,  //2^0
			METALLIC = 1 << 1,  //2^1
			UNLIT = 1 << 2,   //2^2
			ALL = -1,
		}

		public ShaderProperty property;
		[SerializeField]
		protected string keyword;

		protected Material currentMat;

		[EnumFlags]
		public ShaderType shaderType;

		protected bool isApplicable;

		/// <summary>
		/// roughness_float and glossiness_float both map to _Glossiness. transparency_float maps to
		/// _Color, whose alpha SliderField uses. An unmapped value logs an error and returns an
		/// empty string.
		/// </summary>
		public static string GetPropertyKey(ShaderProperty property)
		{
			switch (property)
			{
				case ShaderProperty.metallic_float:
					return "_Metallic";
				case ShaderProperty.roughness_float:
					return "_Glossiness";
				case ShaderProperty.normal_float:
					return "_BumpScale";
				case ShaderProperty.ao_float:
					return "_OcclusionStrength";
				case ShaderProperty.diffuse_texture:
					return "_MainTex";
				case ShaderProperty.metallic_roughness_texture:
					return "_MetallicGlossMap";
				case ShaderProperty.normal_texture:
					return "_BumpMap";
				case ShaderProperty.ao_texture:
					return "_OcclusionMap";
				case ShaderProperty.diffuse_color:
					return "_Color";
				case ShaderProperty.emission_color:
					return "_EmissionColor";
				case ShaderProperty.glossiness_float:
					return "_Glossiness";
				case ShaderProperty.specular_gloss_texture:
					return "_SpecGlossMap";
				case ShaderProperty.specularity_color:
					return "_SpecColor";
				case ShaderProperty.emission_texture:
					return "_EmissionMap";
				case ShaderProperty.transparency_float:
					return "_Color"; //add opacity to color a
			}

			Debug.LogError("Unmapped property: " + property);
			return "";
		}

		public string friendlyName = "MaterialField";
		public string key => MaterialField.GetPropertyKey(property);

		public virtual void SetMaterial(ShaderType matShaderType, Material mat)
		{
			currentMat = mat;

			//is it an applicable shader type && does the material actually have the disired shader property?
			isApplicable = shaderType.HasFlag(matShaderType) && mat.HasProperty(key);

		}

		/// <summary>
		/// Does nothing when no keyword is set. currentMat must already be assigned by SetMaterial.
		/// </summary>
		protected void SetKeyword(bool enabled)
		{
			if (!string.IsNullOrEmpty(keyword))
			{
				if (enabled)
					currentMat.EnableKeyword(keyword);
				else
					currentMat.DisableKeyword(keyword);
			}
		}
	}
}
