/*
 * Portfolio tile that shows sharing status. The status icon is colored active or inactive from a
 * sharing role, and the tile's PortfolioShareGrabbable is given the tile's id and that role so its
 * next select flips it. Init starts every tile in the None state.
 */
using UnityEngine;
using UnityEngine.Video;
using Port;
using Color = UnityEngine.Color;

namespace Wild
{
#pragma warning disable 0649
    public class PortfolioShareItemVC : PortfolioTileVC
    {
        public Color activeColor = WildColor.GREEN;
        public Color inactiveColor = WildColor.BLUE;
        public SpriteRenderer statusIcon;

        Port.Friend friend;
        PortfolioShareGrabbable grabbable;

        public override void Init(PersonVC person, int portalLayer, Portfolio.Mode mode, PortfolioItemSerializer data, PortfolioScrollable scrollable) {
            base.Init(person, portalLayer, mode, data, scrollable);
            grabbable = gameObject.GetComponent<PortfolioShareGrabbable>();
            // The grabbable must be found first, because UpdateStatus initializes it.
            UpdateStatus(Port.SharingRole.None);
            UpdateRole();
        }

        public void UpdateRole()
        {
        }

        private void GetStatus() {
            if (friend != null) {
                Port.SharingRole role = Port.SharingRole.None;
                // Keeps the last role in the friend's list, or None if the list is empty.
                foreach (Port.SharingRole otherRole in friend.roles) {
                    role = otherRole;
                }
                UpdateStatus(role);
            }
        }

        private void UpdateStatus(Port.SharingRole role) {
            // Only None shows the inactive color; every other role shows the active color.
            statusIcon.color = role == Port.SharingRole.None ? this.inactiveColor : activeColor;
            grabbable.Init(data.id, role);
        }
    }
}
