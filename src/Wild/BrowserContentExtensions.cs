/*
 * Gives the URL browser content should show: its navurl, or its url when navurl is null or empty.
 */
using System;

namespace Wild
{
    internal static class BrowserContentExtensions
    {
        public static string EffectiveURL(this Port.Browser content)
        {
            var idealURLString = content.navurl;
            return String.IsNullOrEmpty(idealURLString) ? content.url : idealURLString;
        }
    }
}
