/*
 * Share button for a portfolio entry. Selecting it sends a sharing update that switches the target
 * person's role between None and Sender.
 */
using Port;
using UnityEngine;

namespace Wild
{
    public class PortfolioShareGrabbable : PortfolioItemGrabbable
    {
        /// <summary>
        /// Person and role set through Init; Select reads both.
        /// </summary>
        string targetPersonId = "";
        Port.SharingRole currentRole;

        public void Init(string targetPersonId, Port.SharingRole currentRole) {
            this.currentRole = currentRole;
            this.targetPersonId = targetPersonId;
        }

        public override void Select() {
            ResetPushPosition();

            // flip the role bc we're trying to change the role
            Port.SharingRole updatedRole = currentRole == SharingRole.None ? Port.SharingRole.Sender : Port.SharingRole.None;

            Debug.Log("PortfolioShareGrabbable.Select() UNIMPLEMENTED: must supply a contentid for sharing");
            string contentid = "";

            port.UpdateSharing(targetPersonId, contentid, updatedRole);

        }
    }
}
