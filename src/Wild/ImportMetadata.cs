using System;
using UnityEngine;

namespace Wild
{
	// Note that this doesn't actually do any import, it's intended to be data
	// for a project-specific importer to ingest. Units.UnitTypes changes the
	// Similarity.translation value sent to brilato-base-protocol server
	public class ImportMetadata : MonoBehaviour
	{
		public Units.UnitTypes? unitHint;

		// Derived from Unity GLTF ImageInfo.Width/Height
		public int width;
		public int height;

		/// <summary>
		/// Example: width 200, height 100, aspect 1:1 gives stretched 200 and 100, factor 200,
		/// scale (1, 2). The longer side keeps 1. Throws unless both sizes are positive.
		/// </summary>
		public Vector2 TextureScale
		{
			get
			{
				if (width > 0 && height > 0)
				{
					// Keep in mind dimensions and aspect aren't directly related
					var stretchedWidth = width * pixelAspectNumerator;
					var stretchedHeight = height * pixelAspectDenominator;
					float scaleFactor = Mathf.Max(stretchedWidth, stretchedHeight);
					// Assume texture stretches around mesh (i.e. mesh has 1:1 aspect?)
					var scale = new Vector2(scaleFactor/stretchedWidth, scaleFactor/stretchedHeight);
					return scale;
				}
				else
				{
					throw new InvalidOperationException("TextureScale requires width and height to be greater than 0");
				}
			}
		}

		public string assetName;

		public int pixelAspectNumerator = 1;
		public int pixelAspectDenominator = 1;
		public ImportTextureMetadataRegistry textureMetadataRegistry;

		/// <summary>
		/// Copies every field. The registry is shared by reference.
		/// </summary>
		public ImportMetadata CloneTo(ImportMetadata dst)
		{
			dst.unitHint = unitHint;
			dst.width = width;
			dst.height = height;
			dst.assetName = assetName;

			dst.pixelAspectDenominator = pixelAspectDenominator;
			dst.pixelAspectNumerator = pixelAspectNumerator;
			dst.textureMetadataRegistry = textureMetadataRegistry;

			return dst;
		}

		public ImportMetadata CloneTo(GameObject obj)
		{
			return CloneTo(obj.AddComponent<ImportMetadata>());
		}
	}
}
