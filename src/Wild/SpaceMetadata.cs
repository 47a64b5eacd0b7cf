/*
 * Content metadata for a space. It reports itself as its own space and as having child content.
 * When filling a SpaceUpdate, it applies space defaults, sets the workshop scale from its box
 * collider and, if set, adds a reference to a viewpoint group.
 */
namespace Wild
{
    using System.Collections.Generic;
    using Port;
    using UnityEngine;

    public class SpaceMetadata : ContentMetadata
    {
        public string viewpointGroupId;

        protected override ContentUpdate CreateUpdate() => new SpaceUpdate();

        public override void GetSpaces(List<SpaceMetadata> spaceList)
            => spaceList.Add(this);

        public override SpaceMetadata GetSpace()
            => this;

        public override bool HasChildContent() => true;

        protected override bool _UpdateContent(Content content, ContentUpdate update, string parentId = null)
        {
            if (!base._UpdateContent(content, update, parentId)) { return false; }
            // Any update that is not a SpaceUpdate fails the whole update.
            if (!(update is SpaceUpdate space)) { return false; }
            
            Space.SetDefaultSpace(space);

            var bounds = GetComponent<BoxCollider>();
            if (bounds)
            {
                // ensure that the scale is at least as large as the model
                var maxSize = Mathf.Max(bounds.size.x, bounds.size.z);
                // The larger horizontal extent is rounded up and clamped to 10–1000, and the scale
                // is its reciprocal. A 37.2 extent gives 1/38, a 3 extent gives 0.1, and 5000
                // gives 0.001.
                var scale = 1.0f / Mathf.Min(Mathf.Max(Mathf.Ceil(maxSize), 10.0f), 1000.0f);
                space.workshopTransform.value.scale = new Vec3(scale, scale, scale);
            }
            else
            {
                Debug.LogWarning($"{nameof(SpaceMetadata)} {name} has no bounds.");
            }

            if (!string.IsNullOrEmpty(viewpointGroupId))
            {
                var viewpointGroupMeta = new Metadata();
                viewpointGroupMeta.Set("wid", viewpointGroupId);
                // The group is referenced by its id in the wid field, under the "vpg_def"
                // reference.
                space.SetRef(new Ref("vpg_def", viewpointGroupMeta));
            }

            return true;
        }
    }
}
