/*
 * Turns server names into base URLs and tests whether a URL belongs to the production or staging
 * server.
 */
using System;

namespace Port.HttpPrivate
{

    internal static class Url
    {
        private const string Production = "https://app.vendor.example";
        private const string Staging = "https://staging.vendor.example";
        private static readonly string[] Known = MakeKnownServers();
        private static string[] MakeKnownServers()
        {
            return new string[] { Production, Staging };
        }

        internal static bool IsKnown(string s)
        {
            foreach (var x in Known)
            {
                if (IsUrl(s, x)) { return true; }
            }
            return false;
        }

        internal static bool IsProduction(string s)
        {
            return IsUrl(s, Production);
        }

        internal static bool IsStaging(string s)
        {
            return IsUrl(s, Staging);
        }

        private static bool IsUrl(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) { return false; }
            a = a.ToLower();
            // Only the first argument is lowercased. A match needs either string to be a prefix of
            // the other. Example: the production base followed by "/api" matches, and so does a
            // shortened start of that base.
            return a.StartsWith(b) || b.StartsWith(a);
        }

        /// <summary>
        /// Only the exact lowercase keywords "production" and "staging" map to the constants. Any
        /// other non-empty value is kept, with a scheme added if it has none, and null or empty
        /// falls back to production.
        /// </summary>
        internal static string VerifyServer(string suggestedServer)
        {
            if (suggestedServer == "production") { return Production; }
            if (suggestedServer == "staging") { return Staging; }
            if (!string.IsNullOrEmpty(suggestedServer)) { return VerifyProtocol(suggestedServer); }
            return VerifyProtocol(Production);
        }

        private static string VerifyProtocol(string _url)
        {
            string urlLower = _url.ToLower();
            if (urlLower.StartsWith("http://")) { return _url; }
            if (urlLower.StartsWith("https://")) { return _url; }
            // A value with no scheme gets plain http, not https.
            return "http://" + _url;
        }
    }
}
