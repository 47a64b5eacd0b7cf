/*
 * Empties a StringBuilder by setting its Length to zero.
 */
namespace Port {
internal static class StringBuilderExtensions {
    public static void Clear(this System.Text.StringBuilder value) {
        value.Length = 0;
    }
}
}
