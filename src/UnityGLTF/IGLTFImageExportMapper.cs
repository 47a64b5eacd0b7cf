/*
 * Contract for exporting a texture into a glTF root, returning success with an ImageId, and
 * listing string-and-flag extension pairs.
 */
using GLTF.Schema;
using System.Collections.Generic;
using UnityEngine;

namespace UnityGLTF
{
	public interface IGLTFImageExportMapper
	{
		bool ExportImage(GLTFRoot root, Texture texture, GLTFSceneExporter.TextureExportType exportType, out ImageId imageId);
		IEnumerable<(string, bool)> GetExtensions();
	}
}
