/*
 * Workshop view that reserves a layer for its space on init and releases it when destroyed.
 */
using UnityEngine;

namespace Wild
{
    public class WorkshopVC : WorkshopVCComponent
    {
        public SpaceVC owner;
        public MeshRenderer logo;

        public override void Init(SpaceVC space)
        {
            // Allocated before base.Init, under the same key that OnDestroy releases.
            LayerManager.Allocate(Workshop.LayerKey(space.id));

            base.Init(space);
        }

        void OnDestroy()
        {
            LayerManager.Release(Workshop.LayerKey(space.id));
        }
    }
}
