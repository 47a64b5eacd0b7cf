/*
 * Caches the sibling SpaceController when the object wakes and exposes the X and Z local scale of
 * its space transform as the current width and length.
 */
using Port;
using UnityEngine;
using UnityEngine.Events;
using Wild.Assets;

namespace Wild
{
    /// <summary>
    /// Controller that is also a client...
    /// </summary>
    public class ArtboardController : WildspaceComponent
    {
        SpaceController space;

        float currentWidth
        {
            get
            {
                return space.spaceTransform.localScale.x;
            }
        }

        float currentLength
        {
            get
            {
                return space.spaceTransform.localScale.z;
            }
        }

        void Awake()
        {
            // Both getters read through this reference, so they need a SpaceController on the same
            // GameObject and need Awake to have run first.
            space = gameObject.GetComponent<SpaceController>();
        }

    }
}
