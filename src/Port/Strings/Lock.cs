/*
 * Lock level codes written as digit strings, "0" for authority and "9" for ownership.
 */
namespace Port.Strings
{
    public static class Lock
    {
        public const string LevelAuthority = "0";
        public const string LevelOwnership = "9";
    }
}
