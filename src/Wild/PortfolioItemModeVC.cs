/*
 * Creates portfolio item views from inspector-assigned templates. Awake defaults the holder to
 * this object's own transform and indexes the templates by their type. CreateItem then clones the
 * matching template under the holder and initializes it with this view's person and portal layer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild {

	public abstract class PortfolioItemModeVC : PortfolioModeVC {

		[Header("Templates")]
		[SerializeField] private PortfolioItemVC[] itemTemplates;

		[Header("References")]
		[SerializeField] protected Transform itemHolder;

		protected Dictionary<Portfolio.ItemType, PortfolioItemVC> itemTemplateLookup = new Dictionary<Portfolio.ItemType, PortfolioItemVC>();

		protected virtual void Awake() {
			if (itemHolder == null) {
				itemHolder = transform;
			}
			foreach (PortfolioItemVC item in itemTemplates) {
				// When two templates share a type, the later one in the array wins.
				itemTemplateLookup[item.type] = item;
			}
		}

		protected virtual PortfolioItemVC CreateItem(PortfolioItemSerializer item) {
			// The serialized type is stored as an integer and cast back to the item type here.
			return CreateItem((Portfolio.ItemType)item.type);
		}

		protected virtual PortfolioItemVC CreateItem(Portfolio.ItemType itemType) {
			// The dictionary indexer throws KeyNotFoundException if no template was registered for
			// this type, so Awake must have run first.
			var newItem = Instantiate<PortfolioItemVC>(itemTemplateLookup[itemType], itemHolder, false);
			newItem.Init(person, portalLayer);
			return newItem;
		}
	}

}
