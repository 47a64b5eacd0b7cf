/*
 * Exposes this grabbable as a groupable item by handing out its hierarchy content, the bounds
 * reported by its space object, and its own transform.
 */
using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;

namespace Wild
{
    /**Intended for measuring interactives*/
    public class DistanceContentAbilities : SpaceObjectGrabbable, IGroupable
    {
        public Content3d groupableContent
        {
            get
            {
                return hierarchyContent;
            }
        }
        public Bounds bounds
        {
            get
            {
                return so.GetBounds();
            }
        }

        Transform IGroupable.transform
        {
            get
            {
                return transform;
            }
        }
    }
}
