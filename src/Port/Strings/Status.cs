/*
 * Lowercase status strings: import and pending.
 */
namespace Port.Strings
{
    public static class Status
    {
        public const string import = "import";
        public const string pending = "pending";
    }
}
