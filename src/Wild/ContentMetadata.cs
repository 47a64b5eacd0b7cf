/*
 * Abstract base for content components: UpdateContent asks the subclass for a fresh update through
 * CreateUpdate, lets _UpdateContent fill it, and reports whether the content needs creating or
 * updating. Virtual queries about spaces, collections and library items return empty results here
 * and are overridden by containers such as folders; static helpers work on the source links
 * between props.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Port;
using UnityEngine;
using Wild.Loading;

namespace Wild
{
	[DisallowMultipleComponent]
	public abstract class ContentMetadata : MonoBehaviour
	{
		public string id;
		public string thumbFile;
		public ContentMetadata parent;
		public string suggestedId;

		public enum UpdateAction
		{
			None,
			Create,
			Update
		}

		protected abstract ContentUpdate CreateUpdate();
		/// <summary>
		/// An explicit parentId wins over the parent component's id; with neither, parentid keeps
		/// whatever value the update already had.
		/// </summary>
		protected virtual bool _UpdateContent(Content content, ContentUpdate update, string parentId = null)
		{
			if (!String.IsNullOrEmpty(parentId))
			{
				update.parentid = parentId;
			}
			else if (parent && !String.IsNullOrEmpty(parent.id))
			{
				update.parentid = parent.id;
			}

			if (!String.IsNullOrEmpty(id))
			{
				update.id = id;
			}
			else if (!String.IsNullOrEmpty(suggestedId))
			{
				update.id = suggestedId;
			}

			update.name = gameObject.name;

			return true;
		}

		/// <summary>
		/// Returns Create when id is empty or FindContent finds nothing, otherwise Update or None
		/// from the subclass result; the update is filled in every case.
		/// </summary>
		public UpdateAction UpdateContent(out ContentUpdate update, string parentId = null)
		{
			Content content = null;
			if (!String.IsNullOrEmpty(id))
			{
				content = PortSdk.Instance.port.FindContent(id);
			}
			bool exists = (content != null);
			update = CreateUpdate();
			bool updated = _UpdateContent(content, update, parentId);
			if (!exists)
			{
				return UpdateAction.Create;
			}

			return (updated) ? UpdateAction.Update : UpdateAction.None;
		}

		public virtual bool HasChildContent()
		{
			return false;
		}

		/// <summary>
		/// For each prop whose source is another prop, instantiates that source's object beside it
		/// with the same local position, rotation and scale; props that are their own source are
		/// skipped.
		/// </summary>
		public static void PrepareForView(GameObject contentHierarchy)
		{
			var instProps = from p in contentHierarchy.GetComponentsInChildren<PropMetadata>()
							where p.source != p
							select p;
			foreach (var prop in instProps)
			{
				var initProp = prop.source as PropMetadata;
				var src = initProp.gameObject;
				var obj = GameObject.Instantiate(src, prop.transform.parent, false);
				obj.transform.localPosition = prop.transform.localPosition;
				obj.transform.localRotation = prop.transform.localRotation;
				obj.transform.localScale = prop.transform.localScale;
			}
		}

		public static IEnumerable<PropMetadata> GetSourceProps(GameObject obj)
		{
			// Each prop's source with duplicates removed, so several instances of one source yield
			// it once.
			return Array.ConvertAll(obj.GetComponentsInChildren<PropMetadata>(), p => p.source).Distinct();
		}

		public static void RemapSourceProps(GameObject obj, Dictionary<PropMetadata, PropMetadata> remap)
		{
			foreach (var prop in obj.GetComponentsInChildren<PropMetadata>())
			{
				PropMetadata mapped;
				if (remap.TryGetValue(prop.source, out mapped))
				{
					prop.source = mapped;
				}
			}
		}

		public virtual void GetSpaces(List<SpaceMetadata> spaceList)
		{
		}

		public virtual SpaceMetadata GetSpace()
		{
			return null;
		}

		public virtual void GetLibraryItems(ICollection<ContentMetadata> collection)
		{
		}

		public virtual bool IsCollection
		{
			get { return false; }
		}

		public bool IsTopLevel
		{
			get { return !parent || parent.IsCollection; }
		}

		public virtual void CopyTo(ContentMetadata dst)
		{
			dst.id = id;
			dst.thumbFile = thumbFile;
			dst.parent = parent;
		}
	}
}
