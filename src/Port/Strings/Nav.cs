/*
 * Navigation command strings: browse and enter as full words, and the rest as short codes.
 */
namespace Port.Strings
{
    public static class Nav
    {
        public const string CmdBrowse = "browse";
        public const string CmdEnter = "enter";
        public const string CmdEnterSpace = "es";
        public const string CmdOpenCreateSpace = "ocs";
        public const string CmdOpenUserProfile = "oup";
    }
}
