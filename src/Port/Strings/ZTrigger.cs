/*
 * Internal class that holds a single string key constant.
 */
namespace Port.Strings
{
    internal static class ZTrigger
    {
        internal const string key = "-6";
    }
}
