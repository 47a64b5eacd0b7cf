/*
 * Portfolio tools controller for quick access mode. It reports QUICK_ACCESS and exposes a single
 * QuickAccessScrollSerializer as both its mode data and its item list, so items the base class
 * adds or removes land in that serializer, which QuickAccessController links into its panel data.
 * The update callback given to the constructor goes straight to the base.
 */
using Port;
using Port.Msg;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class QuickAccessScrollController : PortfolioToolsController
    {
        public QuickAccessScrollSerializer quickData = new QuickAccessScrollSerializer();

        public override Portfolio.Mode type
        {
            get
            {
                return Portfolio.Mode.QUICK_ACCESS;
            }
        }

        public override PortfolioModeSerializer modeData
        {
            get
            {
                return quickData;
            }
        }

        protected override List<PortfolioItemSerializer> items
        {
            get
            {
                return quickData.items;
            }
        }

        public QuickAccessScrollController(PlayerController player, PortfolioModeController.OnUpdateNetwork update)
            : base(player, update)
        {

        }

        protected override void Refresh()
        {
            base.Refresh();
        }

        /// <summary>
        /// The incoming typeFlags are dropped, and 0 is always stored for every item.
        /// </summary>
        protected override bool AddItem(string id, string srcid, string name, string thumbId, string thumbAssetId, Portfolio.ItemType type, int typeFlags)
        {
            //Switches always show in the QA, so we don't need to store switch state
            return base.AddItem(id, srcid, name, thumbId, thumbAssetId, type, 0);
        }

        protected override void RemoveItem(string id)
        {
            base.RemoveItem(id);
        }
    }
}
