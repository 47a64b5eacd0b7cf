/*
 * Group content in 3D: it sends a group update, fills it only through the inherited base logic,
 * and always reports having child content.
 */
using Port;
using UnityEngine;
using Wild.Loading;

namespace Wild
{
	public class GroupMetadata : Content3DMetadata
	{
		protected override ContentUpdate CreateUpdate()
		{
			return new Group3dUpdate();
		}

		protected override bool _UpdateContent(Content content, ContentUpdate update, string parentId = null)
		{
			return base._UpdateContent(content, update, parentId);
		}

		public override bool HasChildContent()
		{
			return true;
		}
	}
}
