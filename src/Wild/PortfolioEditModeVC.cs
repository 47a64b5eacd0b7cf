/*
 * Shows the edit mode panel from the data that PortfolioEditModeController sends. UpdateData
 * dispatches on the edit state to set the title, visuals and a creation preview, then updates the
 * voice prompt and the item icon. The view also handles the controller's FINISH_SAVE message: it
 * asks its PortfolioItemCreator to save under the current name and reports the result back on the
 * request.
 */
using System.Collections.Generic;
using UnityEngine;
using Events = Wild.Portfolio.Events;
using Port;
using Transform = UnityEngine.Transform;
using static Wild.Portfolio;

namespace Wild
{
    public class PortfolioEditModeVC : PortfolioItemModeVC
    {
        public override Portfolio.Mode type
        {
            get
            {
                return Portfolio.Mode.EDIT;
            }
        }

        [Header("References")]
        [SerializeField] TMPro.TextMeshPro titleTxt;
        [SerializeField] GameObject creationVisuals;
        [SerializeField] Transform thumbnailHolder;
        [SerializeField] GameObject spaceSettings;

        PortfolioItemVC icon;
        PortfolioItemCreator creator;

        private PortfolioEditSerializer data = new PortfolioEditSerializer();

		public override void Init(PortfolioVC portfolio, PersonVC person)
		{
			// The creator is looked up in children before base Init runs.
			creator = gameObject.GetComponentInChildren<PortfolioItemCreator>();
			base.Init(portfolio, person);

			spaceSettings.SetActive(false);

            // Handles the save request that the controller sends on accept in the save state. The
            // key uses the same person id as the controller's player id.
            port.msg.Add(Portfolio.GetEventKey(person.id, Events.FINISH_SAVE),
                new Port.Msg.Router.Handler<SaveRequest>(OnSave));
        }

        private void OnDestroy()
        {
            // Removes the handler with a new delegate that has the same target and method, which
            // delegate equality matches.
            port.msg.Remove(Portfolio.GetEventKey(person.id, Events.FINISH_SAVE),
                new Port.Msg.Router.Handler<SaveRequest>(OnSave));
            creator.Cancel();
		}
		/// <summary>
		/// Preview instance made by StartCreating and destroyed by StopCreating.
		/// </summary>
		PortfolioItemVC itemVC;

        public override void Show()
        {
            base.Show();
            // creation assembly
            creator.Cancel();
        }

        public override void Hide()
        {
            base.Hide();
        }



        void OnSave(SaveRequest save)
        {
            // Writes the creator's result into the shared request object; the controller reads
            // that flag after sending.
            save.saved = creator.Save(data.itemName, portfolio.targetContentId);
        }

        public override void UpdateData(ISerializer newData)
        {
            data = newData as PortfolioEditSerializer;
            // Each state sets the title, toggles the creation visuals against the thumbnail
            // holder, and starts or stops the preview.
            switch ((EditState)data.state)
            {
                case Portfolio.EditState.EDIT_ITEM:
                    UpdateEdit(data);
                    break;
                case Portfolio.EditState.CREATE_SPACE:
                    UpdateCreating(data);
                    break;

                case Portfolio.EditState.SAVE_ITEM:
                    UpdateSaving(data);
                    break;

            }
            // An empty name shows "Enter Name" as the voice prompt.
            SetVoiceText(string.IsNullOrEmpty(data.itemName) ? "Enter Name" : data.itemName);
            ShowLibraryItem((ItemType)data.itemType, data.itemId, data.itemThumbId);
        }
        void UpdateEdit(PortfolioEditSerializer data)
        {
            StopCreating();
            titleTxt.text = "EDIT ITEM";
            creationVisuals.SetActive(false);
			thumbnailHolder.gameObject.SetActive(true);
        }
        void UpdateSaving(PortfolioEditSerializer data)
        {
            StopCreating();
            titleTxt.text = "SAVE COMPONENT";
            creationVisuals.SetActive(true);
			thumbnailHolder.gameObject.SetActive(false);
			// A preview is built only when an item id is set and a workspace exists to find the
			// object in.
			if (!string.IsNullOrEmpty(data.itemId) && workspace != null)
            {
				creator.CreateFrom(workspace.FindObject(data.itemId));
            }
        }
        void UpdateCreating(PortfolioEditSerializer data)
        {
			StartCreating();
			titleTxt.text = "CREATE SPACE";
            creationVisuals.SetActive(false);
			thumbnailHolder.gameObject.SetActive(true);
        }

        void StartCreating() {
            // The template is created once; later updates in the create state reuse it until
            // StopCreating.
            if (itemVC == null) {
                itemVC = GameObject.Instantiate(itemTemplateLookup[(ItemType)data.itemType]);
            }
        }

        void StopCreating() {
            if (itemVC != null) {
                GameObject.Destroy(itemVC.gameObject);
                itemVC = null;
            }
        }

        public void ShowLibraryItem(ItemType itemType, string id, string thumbId)
        {
			// Repeated updates for the same id keep the current icon instead of rebuilding it.
			if (icon != null && icon.id == id) {
				return;
			}

			if (icon != null)
            {
                GameObject.Destroy(icon.gameObject);
            }
            // Only item types that have a template get an icon. The new icon replaces the
            // looked-up value and is parented to the thumbnail holder with its local values kept.
            if (itemTemplateLookup.TryGetValue(itemType, out icon))
            {
                icon = CreateItem(itemType);
                icon.transform.SetParent(thumbnailHolder, false);
                
				var itemSerial = new PortfolioItemSerializer();
                itemSerial.id = id;
                itemSerial.thumbId = thumbId;
				itemSerial.type = (int)itemType;
				// Unit scale on a new transform keeps the icon at its template size inside the
				// holder.
				itemSerial.transform = new TransformSerializer();
				itemSerial.transform.scale = Vector3.one;
                icon.UpdateData(itemSerial);

				// Space settings appear only when the shown item is a space.
				spaceSettings.SetActive(itemType == Portfolio.ItemType.SPACE);
            }
        }
    }
}
