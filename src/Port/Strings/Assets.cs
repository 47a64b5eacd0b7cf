/*
 * Fixed asset names for the collection and project thumbnails, both of them PNG file names.
 */
namespace Port.Strings
{
    public static class Assets
    {
        public const string CollectionThumbnail = "a.sys002.png";
        public const string ProjectThumbnail = "a.sys001.png";
    }
}
