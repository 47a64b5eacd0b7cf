/*
 * Three lowercase operation strings: add, del and set.
 */
namespace Port.Strings
{
    public static class Values
    {
        public const string add = "add";
        public const string del = "del";
        public const string set = "set";
    }
}
