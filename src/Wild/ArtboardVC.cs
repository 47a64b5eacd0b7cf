/*
 * Places and uniformly scales the workspace view from a received view transform. A zero scale
 * falls back to the default size. The space's workshop transform can also be pushed to the port as
 * an atomic update keyed by the space id.
 */
using UnityEngine;

namespace Wild
{
    public class ArtboardVC : PseudoSpaceVC
    {
        #region Exposed Variables
        [Range(0f, 1f)]
        public float defaultSpaceSize = 0.1f;
        public float spaceRelativeScale = 1f;
        public Transform tableView;
        public BoxCollider tableCollider;
        #endregion

        #region Properties
        public float currentScale { get; private set; }
        public static float TemporaryValue = 0.0005f;
        #endregion

        #region Methods
        void SaveDefaultSize(Port.Transform newViewT) {
            Port.SpaceUpdate update = new Port.SpaceUpdate(space.id);
            update.workshopTransform = newViewT;
            port.UpdateAtomicContent(update);
        }

        /// <summary>
        /// Position and identity rotation are applied first, so an early return below still leaves
        /// them updated.
        /// </summary>
        public void UpdateArtboard(Port.Transform viewTransform, Port.Transform sunTransform) {
            Port.Transform localTransform = viewTransform;
            workspace.viewT.localPosition = localTransform.position.PortVec();
            workspace.viewT.localRotation = Quaternion.identity;
            // Only the X component drives the uniform scale, so a view scale of (0.3, 2, 5) sets
            // the view to 0.3 on every axis.
            float localScale = localTransform.scale.PortVec().x;
            float sunScale = sunTransform.scale.PortVec().x;
            // A negative scale returns before currentScale and the view scale are written, so both
            // keep their previous values.
            if (localScale < 0) {
                localScale = sunScale;
                return;
            } else if (localScale == 0) {
                Debug.LogWarning("Space Recieved scale of 0");
                // For example, a received scale of 0 becomes the default 0.1, and the view becomes
                // (0.1, 0.1, 0.1).
                localScale = defaultSpaceSize;
            }
            currentScale = localScale;
            workspace.viewT.localScale = Vector3.one * currentScale;
        }
        #endregion
    }
}
