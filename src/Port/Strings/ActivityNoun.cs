/*
 * Two lowercase activity noun strings.
 */
namespace Port.Strings
{
    public static class ActivityNoun
    {
        public const string Comments = "comments";
        public const string Member = "member";
    }
}
