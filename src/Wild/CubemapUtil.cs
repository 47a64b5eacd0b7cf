/*
 * Renders a camera's surroundings into a cubemap, and lays a cubemap's six faces out as one
 * horizontal strip texture in which face i takes columns i*size to (i+1)*size-1.
 */
using UnityEngine;

namespace Wild
{
	public static class CubemapUtil
	{
		static readonly CubemapFace[] faces = { CubemapFace.PositiveX, CubemapFace.NegativeX, CubemapFace.PositiveY, CubemapFace.NegativeY, CubemapFace.PositiveZ, CubemapFace.NegativeZ };

		public static Cubemap CreateCubemapFromCamera(Camera camera, int size)
		{
			Cubemap cubemap = new Cubemap(size, TextureFormat.RGBA32, false);
			camera.RenderToCubemap(cubemap);
			return cubemap;
		}

		// the six faces side by side (+X, -X, +Y, -Y, +Z, -Z), each upright
		public static Texture2D CombineCubemapToTexture(Cubemap cubemap)
		{
			int size = cubemap.width;
			Texture2D texture = new Texture2D(size * faces.Length, size, TextureFormat.RGBA32, false);
			for (int i = 0; i < faces.Length; i++)
			{
				Color[] face = cubemap.GetPixels(faces[i]);
				Color[] upright = new Color[face.Length];
				// Row y of the face is written to row size-1-y, so the rows come out in reverse
				// order; with size 4, row 0 lands in row 3.
				for (int y = 0; y < size; y++)
					System.Array.Copy(face, y * size, upright, (size - 1 - y) * size, size);
				texture.SetPixels(i * size, 0, size, size, upright);
			}
			texture.Apply();
			return texture;
		}
	}
}
