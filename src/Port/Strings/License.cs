/*
 * Lowercase license names. Guest variants join guest with editor, viewer or pending, as in
 * guesteditor.
 */
namespace Port.Strings
{
    public static class License
    {
        public const string Admin = "admin";
        public const string Editor = "editor";
        public const string GuestEditor = "guesteditor";
        public const string GuestPending = "guestpending";
        public const string GuestViewer = "guestviewer";
        public const string Import = "import";
        public const string Owner = "owner";
        public const string Trial = "trial";
        public const string Viewer = "viewer";
    }
}
