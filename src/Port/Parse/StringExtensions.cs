/*
 * Adds ordinal string tests that return false instead of throwing on null or empty strings;
 * EqualsFast compares a slice of one string with a slice of another without taking substrings.
 */
namespace Port.Parse
{
    public static class StringExtensions
    {
        /// <summary>
        /// Unlike StringComparison.StartsWith, an empty prefix returns false here.
        /// </summary>
        public static bool StartsWithFast( this string str, string prefix ) 
        {
            // Handle null and empty cases
            if ( string.IsNullOrEmpty( str ) || string.IsNullOrEmpty( prefix ) ) return false;

            // Quick length check
            if ( str.Length < prefix.Length ) return false;

            for ( int i = 0; i < prefix.Length; i++ )
                if ( str[i] != prefix[i] ) return false;

            return true;
        }

        /// <summary>
        /// Compares len characters from astart in a with those from bstart in b, failing if either
        /// slice runs past its string. Example: "a/bc" from 2 against "bc" from 0 with len 2 is
        /// true, but with len 3 it is false because index 2 is past "bc". A len of 0 or less
        /// returns true for any two non-empty strings.
        /// </summary>
        public static bool EqualsFast(this string a, int astart, string b, int bstart, int len)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return false;
            for (var i = 0; i < len; i++)
            {
                var j = astart + i;
                var k = bstart + i;

                if ( j >= a.Length |  k >= b.Length ) return false;
                if ( a[j] != b[k] ) return false;
            }
            return true;
        }
    }
}
