/*
 * Gives workshop views the layer reserved for their space; the success result from Find is
 * ignored.
 */
using UnityEngine;

namespace Wild
{
    public class WorkshopVCComponent : VCComponent
    {
        protected override int inheritedLayer
        {
            get
            {
                LayerManager.Find(Workshop.LayerKey(space.id), out int layer);
                return layer;
            }
        }
    }
}
