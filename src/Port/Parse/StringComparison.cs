/*
 * Tests a prefix ordinally, character by character; an empty prefix always matches, and a null
 * argument throws on the Length access.
 */
using System;

namespace Port.Parse
{
    public static class StringComparison
    {
        public static bool StartsWith( string s, string prefix ) 
        {
            if ( s.Length < prefix.Length )
                return false;
           
            for ( int i = 0; i < prefix.Length; i++ )
                if ( s[i] != prefix[i] )
                    return false;

            return true;
        }
    }
}
