/*
 * Debug view that shows a marker while the portal's grabbable is being dragged and tints the jump
 * collider mesh green for an entrance portal and red otherwise.
 */
using UnityEngine;

namespace Wild
{
    public class PortalDebugger : MonoBehaviour
    {
        public PortalVC portal;
        public PortalGrabbable grabbable;
        public GameObject grabbableDebug;
        public ColliderDebugger jumpableDebug;

        void Start()
        {
            // The collider debug object is switched on once at start and then only recolored each
            // frame.
            jumpableDebug.gameObject.SetActive(true);
        }

        void LateUpdate()
        {
            grabbableDebug.SetActive(grabbable.dragging);
            jumpableDebug.SetColor(portal.isEntrance ? Color.green : Color.red);
        }
    }
}
