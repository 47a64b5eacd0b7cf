/*
 * Further short codes. LibraryItem reuses "i", which Id also gives to Issue, so codes from the two
 * classes cannot be mixed.
 */
namespace Port.Strings
{
    public static class IdOld
    {
        public const string DeviceSeparator = "y";
        public const string GlobalLibrary = "g";
        public const string LibraryItem = "i";
        public const string Logo = "logo";
        public const string Material = "d";
        public const string Organization = "o";
        public const string Selection = "e";
        public const string SpaceLibrary = "k";
        public const string Thumbnail = "tn";
        public const string UserLibrary = "wy";
        /// <summary>
        /// UserOld is the only mixed-case code here, and ordinal comparison treats "Wu" and "wu" as
        /// different.
        /// </summary>
        public const string UserOld = "Wu";
    }
}
