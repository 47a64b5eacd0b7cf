/*
 * Shows its game object only when its mask contains the given shader type.
 */
using UnityEngine;
using Wild.Unity;

namespace Wild
{
	public class MaterialSwatch : MonoBehaviour
	{
		[EnumFlags]
		public MaterialField.ShaderType shaderTypeMask;

		public void UpdateVisibility(MaterialField.ShaderType shaderType)
		{
			gameObject.SetActive(shaderTypeMask.HasFlag(shaderType));
		}
	}
}
