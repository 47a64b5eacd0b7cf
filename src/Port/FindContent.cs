/*
 * Linear lookups that return the first content whose id or name equals the given string, or null
 * for a null list or no match.
 */
using System.Collections.Generic;

namespace Port
{
	internal static class FindContent
	{
		internal static Content ById(IList<Content> contents, string contentid)
		{
			if (contents == null) return null;
			foreach (var c in contents) { if (c.id == contentid) return c; }
			return null;
		}

		internal static Content ByName(IList<Content> contents, string name)
		{
			if (contents == null) return null;
			foreach (var c in contents) { if (c.name == name) return c; }
			return null;
		}
	}
}
