/*
 * Content metadata for a viewpoint group. It writes its ordered frame list into a
 * ViewpointGroupUpdate, and it can copy itself, including its own copy of that list, onto another
 * object.
 */
namespace Wild
{
    using System.Collections.Generic;
    using Port;
    using UnityEngine;

    public class ViewpointGroupMetadata : ContentMetadata
    {
        public List<string> frames = new List<string>();
        
        protected override ContentUpdate CreateUpdate() => new ViewpointGroupUpdate();

        protected override bool _UpdateContent(Content content, ContentUpdate update, string parentId = null)
        {
            var r = base._UpdateContent(content, update, parentId);

            // The direct cast throws if the update is another type. A null update passes through,
            // and the base result is returned as is.
            var viewpointGroupUpdate = (ViewpointGroupUpdate)update;
            if (viewpointGroupUpdate != null)
            {
                if (frames != null)
                {
                    viewpointGroupUpdate.viewpointOrder = frames.ToArray();
                }

                // Any non-null update reports success, even if the base update failed.
                r = true;
            }

            return r;
        }

        public ViewpointGroupMetadata CloneTo(GameObject obj)
        {
            var viewpointGroupMeta = obj.AddComponent<ViewpointGroupMetadata>();
            CopyTo(viewpointGroupMeta);
            return viewpointGroupMeta;
        }
        
        public override void CopyTo(ContentMetadata dst)
        {
            base.CopyTo(dst);

            if (dst is ViewpointGroupMetadata viewpointGroupMeta && viewpointGroupMeta && frames != null) {
                // The list is copied, so later changes to one component's frames do not affect the
                // other.
                viewpointGroupMeta.frames = new List<string>(frames);
            }
        }
    }
}
