/*
 * Folder content: a collection that always reports child content and answers space and library
 * queries by looking only at its direct child transforms. Children without content metadata are
 * skipped, and nested collections are searched recursively, so library items are the
 * non-collection leaves at any depth.
 */
using System.Collections.Generic;
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Wild
{
	public class FolderMetadata : ContentMetadata
	{
		protected override ContentUpdate CreateUpdate()
		{
			return new FolderUpdate();
		}

		public override bool HasChildContent()
		{
			return true;
		}

		public override void GetSpaces(List<SpaceMetadata> spaceList)
		{
			foreach (var v in transform)
			{
				var child = (v as Transform).GetComponent<ContentMetadata>();
				if (child)
				{
					child.GetSpaces(spaceList);
				}
			}
		}

		public override SpaceMetadata GetSpace()
		{
			foreach (var v in transform)
			{
				var child = (v as Transform).GetComponent<ContentMetadata>();
				// The first child in transform order that yields a space wins.
				var space = child ? child.GetSpace() : null;
				if (space)
				{
					return space;
				}
			}

			return null;
		}

		public override bool IsCollection
		{
			get { return true; }
		}

		public override void GetLibraryItems(ICollection<ContentMetadata> collection)
		{
			foreach (var v in transform)
			{
				var child = (v as Transform).GetComponent<ContentMetadata>();
				if (!child) continue;
				if (child.IsCollection)
				{
					child.GetLibraryItems(collection);
				}
				else
				{
					collection.Add(child);
				}
			}
		}
	}
}
