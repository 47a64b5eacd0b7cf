/*
 * Loads a texture by asset id through the file registry. Setting an empty or null id calls Dispose
 * instead, which unloads the texture.
 */
using UnityEngine;

namespace Wild
{
	internal class AssetTextureLoader : ParameterizedTextureLoader
	{
		string assetId;

		public AssetTextureLoader(Wild.Assets.TextureParams textureParams, Texture2D defaultTex = null) : base(textureParams, defaultTex)
		{
		}

		public string AssetId
		{
			get => assetId;
			set
			{
				if (assetId != value)
				{
					assetId = value;
					if (!string.IsNullOrEmpty(value))
					{
						LoadAsset(value);
					}
					else
					{
						Dispose();
					}
				}
			}
		}

		void LoadAsset(string wref)
			{
			InvalidatePendingListener();
			SetPendingListener(TextureLoader.fileRegistry.AddTextureListener(wref, TextureListener, textureParams));
		}
	}
}
