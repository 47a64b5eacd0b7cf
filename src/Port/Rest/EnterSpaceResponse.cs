/*
 * Holds a parsed enter-space reply; CreateParents converts the raw parent updates into Content
 * objects.
 */
using System.Collections.Generic;

namespace Port.Rest {
	
	internal class EnterSpaceResponse {
		public SpaceUpdate update;
		public Content[] parents;
		public TypedDocument session;

		internal List<ContentUpdate> parentUpdates;

		// must be on update thread
		internal void CreateParents(Api api) {
			// Cleared first, so an empty or missing parentUpdates list leaves parents null rather
			// than a stale array.
			parents = null;
			if (parentUpdates == null || parentUpdates.Count < 1) {
				return;
			}
			var list = new List<Content>();
			foreach (var up in parentUpdates) {
				list.Add(up.AsContent(api));
			}
			parents = list.ToArray();
		}
	}
}
