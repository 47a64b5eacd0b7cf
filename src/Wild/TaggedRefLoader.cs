/*
 * Loads the texture of the ref that carries the given tag in the bound content, and unloads it
 * when an update has no such ref.
 */
using Port;
using UnityEngine;

namespace Wild
{
	class TaggedRefLoader : ContentTextureLoader
	{
		readonly string tag;

		public TaggedRefLoader(string tag, Wild.Assets.TextureParams texParams, Texture2D defaultTex = null)
			: base(texParams, defaultTex)
		{
			this.tag = tag;
		}

		protected override void Content_OnUpdated(Content content, ContentUpdate update)
		{
			Ref r = update.FindRefByTag(tag);
			if (r != null)
				LoadTexture(r.wref, textureParams);
			else
				UnloadTexture();
		}
	}
}
