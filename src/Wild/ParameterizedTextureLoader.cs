/*
 * Stores the texture parameters that derived loaders pass to the file registry when loading.
 */
using UnityEngine;

namespace Wild
{
	internal abstract class ParameterizedTextureLoader : TextureLoader
	{
		protected readonly Wild.Assets.TextureParams textureParams;

		protected ParameterizedTextureLoader(Wild.Assets.TextureParams textureParams, Texture2D defaultTex = null)
			: base(defaultTex)
		{
			this.textureParams = textureParams;
		}
	}
}
