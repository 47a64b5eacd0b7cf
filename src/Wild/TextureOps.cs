using UnityEngine;

namespace Wild
{
	public static class TextureOps
	{
		// a CPU-readable copy of a texture (one that is GPU-only can't be encoded as it is)
		public static Texture2D CopyToReadable(Texture texture, bool linear)
		{
			RenderTexture tmp = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32,
				linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
			Graphics.Blit(texture, tmp);
			// ReadPixels reads from the active render texture, so the previous one is saved here
			// and restored afterwards.
			RenderTexture previous = RenderTexture.active;
			RenderTexture.active = tmp;
			// No mipmaps; the caller owns the returned texture.
			Texture2D readable = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false, linear);
			readable.ReadPixels(new Rect(0, 0, tmp.width, tmp.height), 0, 0);
			readable.Apply();
			RenderTexture.active = previous;
			RenderTexture.ReleaseTemporary(tmp);
			return readable;
		}
	}
}
