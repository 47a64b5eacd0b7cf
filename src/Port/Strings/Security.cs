/*
 * Fixed cookie name, set once at type load, used in JWT cookie headers.
 */
using System.Security.Cryptography;

namespace Port.Strings
{
    static class Security
    {
        private static string MakeCookieJwt()
        {
            return "BrilaTo-Deprecated";
        }

        internal static string CookieJwt = MakeCookieJwt();
    }
}
