/*
 * One row of a visibility list, with a header panel, a visibility button and a name label. Init
 * gives the panel and button the same group index and gives the button the row index, starting
 * visible. Presses and holds on the row itself send Press and Grab events in the same way as
 * VRUIVisibilityPanel. The label colour comes from VisibilityFlags.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Wild
{
    public class VRUIVisibilityRow : VRUIInteractable
    {
		[System.Flags]
		public enum VisibilityFlags
		{
			NONE = 0,
			HIDDEN = 1 << 0,
			HIDDEN_BY_ANCESTOR = 1 << 1,
			/// <summary>
			/// Alias of NONE with the same zero value.
			/// </summary>
			None = NONE
		}

        [SerializeField]
        private VRUIVisibilityPanel headerVisibilityPanel;
        [SerializeField]
        protected VRUIVisibilityButton visibilityButton;
        [SerializeField]
		private TextMeshProUGUI headerText;
        [SerializeField]
		protected Color notVisibleTextColor = Color.black;
        [SerializeField]
		protected Color disabledTextColor = Color.black;

        /// <summary>
        /// The row's own events leave secondGroupIndex at -1; only its visibility button sends the
        /// row index.
        /// </summary>
        public void Init(string pid, int index, int rowIndex)
        {
			groupLayoutIndex = index;
			headerVisibilityPanel.Init(pid, index);
            visibilityButton.Init(pid, index, rowIndex, true);
            Init(pid);
        }

        protected override void CursorButtonUp(TriggerController cursor)
        {
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiPanelType = uiPanelType;
            e.cursor = cursor;
            // A release before the 0.3 second hold gives Press; after it, Grab with selected
            // false.
            if (!grabbed)
            {
                e.uiEventType = VRUIEventType.Press;
                e.selected = true;
            }
            else
            {
                e.uiEventType = VRUIEventType.Grab;
                e.selected = false;
            }

            port.msg.Send("ws_vruievent", e);
        }

        protected override void CursorButtonHeld(TriggerController cursor)
        {
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiPanelType = uiPanelType;
            e.uiEventType = VRUIEventType.Grab;
            e.selected = true;
            e.cursor = cursor;

            port.msg.Send("ws_vruievent", e);
        }

        internal void SetHeaderText(string name)
        {
            headerText.text = name;
        }

		/// <summary>
		/// Being hidden by an ancestor takes priority: HIDDEN | HIDDEN_BY_ANCESTOR (3) gives
		/// disabledTextColor, HIDDEN alone gives notVisibleTextColor, and NONE gives white.
		/// </summary>
		private Color VisibilityStateColor(VisibilityFlags flags) {
			if (flags.HasFlag(VisibilityFlags.HIDDEN_BY_ANCESTOR)) {
				return disabledTextColor;
			} else if (flags.HasFlag(VisibilityFlags.HIDDEN)) {
				return notVisibleTextColor;
			} else {
				return Color.white;
			}
		}

        /// <summary>
        /// Sets the button's highlight and icon without sending an event.
        /// </summary>
        public void ToggleVisibilityButton(bool buttonHighlight, bool visible)
        {
            visibilityButton.SetHighlightState(buttonHighlight);
            visibilityButton.SetVisibility(visible);
        }

		public void ToggleLayerVisibility(VisibilityFlags state)
		{
			headerText.color = VisibilityStateColor(state);
		}
	}
}
