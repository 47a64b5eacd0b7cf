/*
 * Single-character separators. Type is the "." seen in codes such as pf. within Id.Containers.
 */
namespace Port.Strings
{
    public static class Separator
    {
        public const string Device = "z";
        public const string Integration = "-";
        public const string Path = "_";
        public const string Server = "w";
        public const string Type = ".";
    }
}
