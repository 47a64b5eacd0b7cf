/*
 * Lowercase tag names; the same three strings appear in Ref as Logo, Photo and Thumbnail.
 */
namespace Port.Strings
{
    public static class Tag
    {
        public const string logo = "logo";
        public const string photo = "photo";
        public const string thumbnail = "thumbnail";
    }
}
