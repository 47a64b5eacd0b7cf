/*
 * Reference name strings. Most are lowercase, while the GLTF and video refs are upper case.
 */
namespace Port.Strings
{
    public static class Ref
    {
        public const string Annotation = "b";
        public const string DefaultViewpointGroup = "vpg_def";
        public const string IntegrationAsset = "itga";
        public const string Layer = "layer";
        public const string Logo = "logo";
        public const string Photo = "photo";

        /// <summary>
        /// GLTFX begins with GLTF, so a prefix check for the secondary value would also match the
        /// primary one.
        /// </summary>
        public const string PrimaryGltf = "GLTFX";
        public const string SecondaryGltf = "GLTF"; 
        public const string Thumbnail = "thumbnail";
        public const string VideoFile = "VIDEO";
    }
}
