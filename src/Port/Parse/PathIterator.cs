using System;
using System.Runtime.CompilerServices;

namespace Port.Parse
{
    /**
       PathIterator is a foundational utility for traversing and parsing
       hierarchically structured paths, like URIs, MQTT topics, or file system paths, where
       segments are separated by a designated delimiter.
       
       PathIterator maintains a reference to the original full string ('path')
       and tracks only the positions of the current segment's start ('current') and
       end ('next'). This design enables:
       
       - Comparison of current segments against target strings or other iterators without taking substrings;
       - Simple advancement to the next segment via MoveNext(), which updates pointers
         based on the separator position, without copying data.
    */
    public class PathIterator
    {
        private const char DefaultSeparator = '/';

        /// <summary>
        /// The full path string being parsed.
        /// </summary>
        private readonly string path;

        /// <summary>
        /// The character used to separate path segments, defaulting to '/'.
        /// </summary>
        private readonly char separator;

        /// <summary>
        /// The starting index of the current segment in the path (inclusive).
        /// </summary>
        private int current;

        /// <summary>
        /// The exclusive ending index of the current segment in the path.
        /// </summary>
        private int next;
        
        /// <summary>
        /// Gets the current path segment as a substring from the full path.
        /// This allocates; CurrentLength and the comparison operators do not.
        /// </summary>
        public string Current => path.Substring( current, next - current );
        
        /// <summary>
        /// fyi: path.Substring( current, next - current ).Length is same as CurrentLength.
        /// </summary>
        public int CurrentLength => next - current;
        
        /// <summary>
        /// Throws once the iterator is finished, since current then equals path.Length.
        /// </summary>
        public char CurrentChar => path[current];

        /// <summary>
        /// Initializes an iterator over the path, starting at the beginning.
        /// </summary>
        public PathIterator(string path, char separator = DefaultSeparator)
        {
            this.path = path;
            current = 0;
            this.separator = separator;
            Advance();
        }

        /// <summary>
        /// Initializes an iterator over the path, starting at the given position.
        /// </summary>
        public PathIterator(string path, int start, char separator)
        {
            this.path = path;
            current = start;
            this.separator = separator;
            Advance();
        }

        /// <summary>
        /// Updates the end index of the current segment by finding the next separator.
        /// </summary>
        private void Advance()
        {
            // With no further separator the segment runs to the end: for "a/bc" starting at 2,
            // next is 4.
            next = path.IndexOf(separator, current);
            next = next >= 0 ? next : path.Length;
        }

        /// <summary>
        /// start must lie within 0 to path.Length, or IndexOf throws; path.Length leaves the
        /// iterator finished.
        /// </summary>
        public void SetPosition(int start = 0)
        {
            current = start;
            Advance();
        }

        /// <summary>
        /// Advances to the next segment of the path.
        /// </summary>
        /// <returns>True if there are more segments to process; false if at the end of the path.</returns>
        public bool MoveNext()
        {
            // For "a/b", the first segment is 0 to 1; MoveNext gives 2 to 3 and returns true, and
            // the next call sets current to 3 and returns false. A trailing separator, as in "a/",
            // leaves no empty last segment, while "a//b" yields an empty middle one.
            if ( current == path.Length ) return false;
            current = Math.Min( next + 1, path.Length );
            Advance();
            return current != path.Length;
        }

        /// <summary>
        /// Determines whether the iterator has reached the end of the path.
        /// </summary>
        [MethodImpl( MethodImplOptions.AggressiveInlining )]
        public bool Finished() { return current == path.Length; }

        /// <summary>
        /// Determines equality by comparing path, separator, and current position.
        /// </summary>
        public override bool Equals(object obj)
        {
            // next is derived from current, so comparing current is enough; GetHashCode uses the
            // same fields.
            if ( obj == null || !GetType().Equals( obj.GetType() ) ) return false;
            var o = ( PathIterator ) obj;
            return path == o.path && separator == o.separator && current == o.current;
        }

        /// <summary>
        /// Computes a hash code based on path, separator, and current position.
        /// </summary>
        public override int GetHashCode() => path.GetHashCode() ^ separator.GetHashCode() ^ current.GetHashCode();

        public static bool operator ==( PathIterator a, string s )
        {
            // A segment longer than s fails here. EqualsFast returns false for an empty s or path.
            if ( a.next - a.current - s.Length > 0 )
                return false;
            return a.path.EqualsFast( a.current, s, 0, s.Length );
        }

        public static bool operator !=( PathIterator ti, string s ) { return !( ti == s ); }

        public static bool operator ==( PathIterator a, PathIterator b )
        {
            // A finished iterator never equals another. Two empty segments compare equal when both
            // paths are non-empty.
            if ( a.Finished() || b.Finished() ) return false;
            if ( a.next - a.current != b.next - b.current ) return false;
            if ( ( a.next - a.current ) > b.path.Length ) return false;
            return a.path.EqualsFast( a.current, b.path, b.current, a.next - a.current );
        }

        public static bool operator !=( PathIterator a, PathIterator b ) { return !( a == b ); }
    }
}
