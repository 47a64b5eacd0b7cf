/*
 * Assigns glTF image ids to textures during export, one image per pair of texture and export type;
 * textures that the optional registry marks high-resolution get a limits extension, which
 * GetExtensions then reports.
 */
using System.Collections.Generic;

using GLTF;
using GLTF.Schema;
using UnityEngine;

using UnityGLTF;

using Wild.Assets.GltfExtensions;

namespace Wild
{
	public class GLTFImageExportMapper : IGLTFImageExportMapper
	{
		bool usedLimits = false;
		readonly Dictionary<(Texture, GLTFSceneExporter.TextureExportType), ImageId> textureToImageIdMap = new Dictionary<(Texture, GLTFSceneExporter.TextureExportType), ImageId>();
		readonly ImportTextureMetadataRegistry textureMetadataRegistry;

		public GLTFImageExportMapper(ImportTextureMetadataRegistry textureMetadataRegistry)
		{
			this.textureMetadataRegistry = textureMetadataRegistry;
		}

		public bool ExportImage(GLTFRoot root, Texture texture, GLTFSceneExporter.TextureExportType exportType, out ImageId imageId)
		{
			var key = (texture, exportType);
			// A true result means the image already existed; false means a new image entry was
			// just added.
			if (textureToImageIdMap.TryGetValue(key, out imageId))
			{
				return true;
			}

			// Id is the image count before the add, so with three images the new one gets id 3,
			// its index in root.Images.
			imageId = new ImageId
			{
				Root = root,
				Id = root.Images.Count
			};

			var image = new GLTF.Schema.Image();
			root.Images.Add(image);

			textureToImageIdMap[key] = imageId;

			if (textureMetadataRegistry != null)
			{
				bool highRes = false;
				textureMetadataRegistry.TryGetTextureMetadata(texture, out var textureMetadata);
				if (textureMetadata != null)
				{
					highRes = textureMetadata.highRes;
				}

				if (highRes)
				{
					this.usedLimits = true;
					image.Extensions = new Dictionary<string, IExtension>
					{
						["BRILATO_limits"]= new Limits
						{
							textureSize = "hi"
						}
					};
				}
			}

			return false;
		}

		public IEnumerable<(string, bool)> GetExtensions()
		{
			if (usedLimits)
			{
				return new[] { ("BRILATO_limits", false) };
			}

			// Null, not an empty sequence, when no high-resolution image was exported.
			return null;
		}

		public void Reset()
		{
			// Only the cache is cleared; usedLimits stays set.
			textureToImageIdMap.Clear();
		}
	}
}
