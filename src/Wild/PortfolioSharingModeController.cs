/*
 * The sharing variant of the people controller. It swaps in a share serializer as its scroll data
 * and, whenever mode data is read, stores the current space's name in it for the view's title.
 */
using Port;
//using Port.Msg.Broadcast;
//using Port.Sync.Space;
using UnityEngine;

namespace Wild
{
    public class PortfolioSharingModeController : PortfolioPeopleController
    {
        public override Portfolio.Mode type
        {
            get
            {
                return Portfolio.Mode.SHARING;
            }
        }

        protected override PortfolioScrollSerializer scrollData
        {
            get { return shareData; }
        }

        public override PortfolioModeSerializer modeData
        {
            get
            {
                shareData.spaceName = spaceName;
                return shareData;
            }
        }

        /// <summary>
        /// The name is looked up from the room's space content only when the space id differs from
        /// lastSpaceId. Without a room, or when no content is found, the previously stored name is
        /// returned.
        /// </summary>
        private string spaceName
        {
            get
            {
                if (player.room != null && lastSpaceId != player.room.space.id)
                {
                    Content spaceInfo = port.FindContent(player.room.space.id);
                    if (spaceInfo != null)
                    {
                        return spaceInfo.name;
                    }
                }
                return shareData.spaceName;
            }
        }

        /// <summary>
        /// Field initializers run before the base constructor, so this exists when the base
        /// constructor calls Refresh through scrollData.
        /// </summary>
        protected PortfolioShareSerializer shareData = new PortfolioShareSerializer();
        private string lastSpaceId = "";

        public PortfolioSharingModeController(PlayerController player, OnUpdateNetwork update) : base(player, update)
        {
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        protected override void Refresh()
        {
            base.Refresh();
        }
    }
}
