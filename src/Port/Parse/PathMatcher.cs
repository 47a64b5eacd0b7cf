namespace Port.Parse
{
	/**
		Static utility class for matching hierarchical paths with wildcard support, as used in MQTT topic filtering.
		It uses PathIterator for traversal.
		
		Wildcard Handling: MQTT-style wildcards (# for multi-level, + for single-level) are checked via the
		equality operators on PathIterator.
	*/
    public static class PathMatcher
	{
		private const string MqttMultiWildcard = "#";
		private const string MqttSingleWildcard = "+";

		/**
			Matches a filter PathIterator 'a' (e.g., "Title/#" or "Title/+/subject") against a concrete path
			PathIterator 'b' (e.g., "Title/104/subject") and returns true on a match.
			
			MQTT path filters support wildcards: '#' for multi-level (any number of segments until end) and '+' for
			single-level (any one segment).
		*/
		public static bool Mqtt( PathIterator a, PathIterator b)
		{
			// Both iterators are advanced and left where matching stopped. '#' still needs a
			// segment in b, so "Title/#" does not match "Title". If the filter runs out before the
			// path, the result is false.
			while ( !a.Finished() )
			{
				if ( b.Finished() ) return false;

				if ( a == b )
				{
					a.MoveNext();
					b.MoveNext();

					if ( a.Finished() && b.Finished() ) 
						return true;
				}
				else
				{
					if ( a == MqttMultiWildcard )
					{
						// '#' matches the rest of the path.
						return true;
					}
					else if ( a == MqttSingleWildcard )
					{
						// '+' matches any one segment.
						a.MoveNext();
						b.MoveNext();

						if ( a.Finished() && b.Finished() ) return true;
					}
					
					// path filter match fail
					else 
						return false;
				}
			}
            
            return false;
		}
	}
}
