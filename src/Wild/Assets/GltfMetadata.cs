using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Wild.Assets
{
    /// <summary>
    /// GLTF metadata (non-Autodesk) added to an imported GLTF
    /// </summary>
    public class GltfMetadata : MonoBehaviour
    {
        public string Copyright;  // gltf "copyright"
        public string Generator;  // gltf "generator"
        public string Version;    // gltf "version"
        public string MinVersion; // gltf "minVersion"

        /// <summary>
        /// Unity cannot serialize a JToken, so extras is not saved with the scene or prefab.
        /// </summary>
        public JToken extras;     // gltf "extras"

        public ImportTextureMetadataRegistry importTextureMetadataRegistry;
    }
}
