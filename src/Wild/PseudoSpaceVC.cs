/*
 * Tracks whether the player is in workshop mode through the teleport message and re-applies its
 * layer to itself and its children. In workshop mode it uses the space's layer. Otherwise it uses
 * the workshop layer registered for this space id, or falls back to the space's layer if none is
 * found.
 */
using System;
using UnityEngine;
using Port;
using Object = UnityEngine.Object;

namespace Wild {
    public class PseudoSpaceVC : VCComponent {

        protected override int inheritedLayer {
            get => inWorkshop ? space.layer : LayerManager.Find(Workshop.LayerKey(space.id), out int layer) ? layer : space.layer;
        }

        #region Variables
        bool inWorkshop = true;
        #endregion

        #region VC Life Cycle
        public override void Init(SpaceVC space) {
            base.Init(space);
            port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleport);
        }

        /// <summary>
        /// Removes the handler that Init added, using the same key and delegate.
        /// </summary>
        protected virtual void OnDestroy() {
            port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleport);
        }
        #endregion

        void OnPlayerTeleport(bool workshopMode, float scale) {
            inWorkshop = workshopMode;
            SetLayerRecursive(inheritedLayer);
        }
    }
}
