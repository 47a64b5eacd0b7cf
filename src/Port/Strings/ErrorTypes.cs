/*
 * Error type strings that share the SERVER_ERROR/ prefix followed by an upper-case kind.
 */
namespace Port.Strings
{
    public static class ErrorTypes
    {
        public const string ServerShare = "SERVER_ERROR/SHARE";
        public const string Unauthorized = "SERVER_ERROR/UNAUTHORIZED";
    }
}
