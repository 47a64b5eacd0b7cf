/*
 * Drives the portfolio edit mode in one of three states: creating a space, saving a grabbed object
 * as an item, or editing an existing item. SaveFrom, Create and Edit each set editData's state and
 * fields, then push them to the network so the edit view can redraw. OnAccept and OnDelete then
 * act on whichever state was set last. Saving asks the edit view through a message to save the
 * item. Deleting opens the confirm mode and finishes in OnDeleteConfirm.
 */
using Port;
using System.Collections.Generic;

namespace Wild
{
    public class PortfolioEditModeController : PortfolioModeController
    {
        public override Portfolio.Mode type
        {
            get
            {
                return Portfolio.Mode.EDIT;
            }
        }

        /// <summary>
        /// Shared state for every action here; its state field decides what accept and delete do.
        /// </summary>
        protected PortfolioEditSerializer editData = new PortfolioEditSerializer();

        public PortfolioEditModeController(PlayerController player, OnUpdateNetwork update) : base(player, update)
        {}
        public override PortfolioModeSerializer modeData
        {
            get
            {
                return editData;
            }
        }


        public override void OnDestroy()
        {
            
        }

        public override void Show()
        {
            base.Show();
            ToggleSwitch(Portfolio.Switch.ACCEPT, true);
            // The back switch is turned off while editing, so the way out is accept or cancel.
            ToggleSwitch(Portfolio.Switch.BACK, false);
        }

        public override void OnText(string txt)
        {
            // Each text entry replaces the whole name and is sent at once, so the view's label
            // follows the voice input.
            editData.itemName = txt;
            UpdateNetwork();
        }

        public override bool ReadyForText()
        {
            return true;
        }

        /// <summary>
        /// Cancels every grab in the list, but only the last object's id is kept as itemId. With an
        /// empty list, the previous itemId stays.
        /// </summary>
        public void SaveFrom(List<SpaceObjectGrabbable> focusObjects)
        {
            editData.state = (int)Portfolio.EditState.SAVE_ITEM;

            foreach (SpaceObjectGrabbable grabbable in focusObjects)
            {
                grabbable.CancelGrab();

                editData.itemId = grabbable.content.id;
            }
            editData.state = (int)Portfolio.EditState.SAVE_ITEM;
            editData.itemType = (int)Portfolio.ItemType.ITEM;
            UpdateNetwork();
        }

        public void Create()
        {
            editData.state = (int)Portfolio.EditState.CREATE_SPACE;
            editData.itemType = (int)Portfolio.ItemType.SPACE;
            // Clears the fields left over from an earlier edit, so a new space starts with no name
            // and no thumbnail.
            editData.itemId = "";
            editData.itemName = "";
            editData.itemThumbId = "";
            UpdateNetwork();
        }

        public void Edit(string itemId, string itemThumbId, string itemName, Portfolio.ItemType type)
        {
            editData.state = (int)Portfolio.EditState.EDIT_ITEM;
            editData.itemId = itemId;
            editData.itemThumbId = itemThumbId;
            editData.itemName = itemName;
            editData.itemType = (int)type;
            // Only editing an existing item turns on the delete switch.
            ToggleSwitch(Portfolio.Switch.DELETE, true);
            UpdateNetwork();
        }
        public override void OnAccept()
        {
            switch ((Portfolio.EditState)editData.state)
            {

                case Portfolio.EditState.CREATE_SPACE:

                    // Accept does nothing until the space has a name, so a space with no name is
                    // never created.
                    if (string.IsNullOrEmpty(this.editData.itemName))
                    {
                        break;
                    }

                    var defaultData = Space.GetDefaultSpace(editData.itemName);
                    // The new space is placed under the team's content.
                    defaultData.parentid = port.team.contentid;
                    port.CreateContent(defaultData);
                    GoTo(Portfolio.Mode.LIBRARY);
                    break;

                case Portfolio.EditState.SAVE_ITEM:
                    // The request goes to the FINISH_SAVE handler keyed by this player's id. The
                    // edit view registers that handler and sets saved from the creator's result.
                    // The mode changes to the library only when saved was set to true.
                    Portfolio.SaveRequest save = new Portfolio.SaveRequest();
                    port.msg.Send<Portfolio.SaveRequest>(Portfolio.GetEventKey(
						player.Id,
						Portfolio.Events.FINISH_SAVE
					), save);
                    if (save.saved)
                    {
                        GoTo(Portfolio.Mode.LIBRARY);
                    }
                    break;

                case Portfolio.EditState.EDIT_ITEM:
                    GoTo(Portfolio.Mode.LIBRARY);
                    break;

            }
        }

        public override void OnDelete()
        {
            // Opens a confirm prompt with OnDeleteConfirm as its callback. The item's current name
            // is quoted in the message.
            port.msg.Send(Portfolio.GetEventKey(player.Id, Portfolio.Events.START_CONFIRM),
                          new Portfolio.ConfirmResult(this.OnDeleteConfirm),
                          "Are you sure you want to delete \"" + editData.itemName + "\"");
        }

        void OnDeleteConfirm(bool confirmed)
        {
            // Declining returns to this edit mode rather than to the library.
            if (!confirmed)
            {
                GoTo(Portfolio.Mode.EDIT);
            }
            else
            {
                // Only EDIT_ITEM acts on a confirmed delete. Content is deleted only for ITEM or
                // SPACE types, but the mode always moves to the library.
                switch ((Portfolio.EditState)editData.state)
                {
                    case Portfolio.EditState.EDIT_ITEM:
                        UnityEngine.Debug.Log("Deleting: " + editData.itemId);
                        Portfolio.ItemType type = (Portfolio.ItemType)editData.itemType;
                        if (type == Portfolio.ItemType.ITEM || type == Portfolio.ItemType.SPACE)
                        {
                            port.DeleteContent(editData.itemId);
                        }
                        GoTo(Portfolio.Mode.LIBRARY);
                        break;

                }
            }
        }

        public override void OnCancel()
        {
            GoTo(Portfolio.Mode.LIBRARY);
        }
    }
}
