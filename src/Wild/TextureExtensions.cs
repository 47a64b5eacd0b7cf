using UnityEngine;

namespace Wild
{
	public static class TextureExtensions
	{
		// Whether any pixel of the texture is not fully opaque (throws, as GetPixels32 does, if it can't be read)
		public static bool HasAlpha(this Texture2D texture)
		{
			foreach (var pixel in texture.GetPixels32())
			{
				// Returns at the first pixel below full opacity; a texture with no pixels gives
				// false.
				if (pixel.a < 255)
				{
					return true;
				}
			}
			return false;
		}
	}
}
