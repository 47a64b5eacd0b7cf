/*
 * An eye-style toggle that flips a visibility state and labels every event it sends with the
 * VISIBILITY button type and its row index. Pressing flips buttonGroupVisible, swaps the icon
 * sprite and sends a Press event whose selected field holds the new state. Hover events match the
 * base ones, but also carry the row index in secondGroupIndex. SetButtonState and SetVisibility
 * let owning groups and rows set the state without sending an event, and SetHighlightState
 * recolours the background and icon.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Wild
{
    public class VRUIVisibilityButton : VRUIInteractable
    {

        public bool buttonGroupVisible { get; private set; }
        [SerializeField]
        private Image buttonImage;
        [SerializeField]
        private Sprite buttonOnIcon;
        [SerializeField]
        private Sprite buttonOffIcon;
        [SerializeField]
        protected Color idleColor = Color.white;
        [SerializeField]
        protected Color selectedColor = Color.black;
        [SerializeField]
        protected Color notVisibleTextColor = Color.black;
        [SerializeField]
        protected Image backgroundImage;

        private int rowIndex;


        /// <summary>
        /// VRUIVisibilityGroup passes -1 as rowIndex for its header button, and VRUIVisibilityRow
        /// passes its own row index, both starting visible.
        /// </summary>
        public void Init(string pid, int index, int rowIndex, bool initButtonState)
        {
            groupLayoutIndex = index;
            buttonGroupVisible = initButtonState;
            this.rowIndex = rowIndex;
            // Base Init runs last and only stores the person id.
            Init(pid);
        }

        protected override void CursorEnter(TriggerController cursor)
        {
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.secondGroupIndex = rowIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiEventType = VRUIEventType.Hover;
            e.uiPanelType = uiPanelType;
            e.selected = true;
            e.cursorPos = cursor.transform.position;
            e.raycastDir = cursor.raycastDir;
            e.cursor = cursor;
            e.uiButtonType = VRUIButtonType.VISIBILITY;

            port.msg.Send("ws_vruievent", e);
        }

        protected override void CursorUpdate(TriggerController cursor)
        {
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.secondGroupIndex = rowIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiEventType = VRUIEventType.Hover;
            e.uiPanelType = uiPanelType;
            e.selected = true;
            e.cursorPos = cursor.transform.position;
            e.raycastDir = cursor.pointerRaycastDir;
            e.cursor = cursor;
            e.uiButtonType = VRUIButtonType.VISIBILITY;

            port.msg.Send("ws_vruievent", e);
        }

        protected override void CursorExit(TriggerController cursor)
        {
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.secondGroupIndex = rowIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiEventType = VRUIEventType.Hover;
            e.uiPanelType = uiPanelType;
            e.selected = false;
            e.cursor = cursor;
            e.uiButtonType = VRUIButtonType.VISIBILITY;

            port.msg.Send("ws_vruievent", e);
        }

        protected override void CursorButtonDown(TriggerController cursor)
        {
            // The flip happens before the event is built, so selected holds the new value: visible
            // true, pressed, gives the off sprite and selected false.
            buttonGroupVisible = !buttonGroupVisible;
            SetButtonState(buttonGroupVisible);
            // This Press event carries no cursor position or ray direction.
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiPanelType = uiPanelType;
            e.uiEventType = VRUIEventType.Press;
            e.selected = buttonGroupVisible;
            e.cursor = cursor;
            e.secondGroupIndex = rowIndex;
            e.uiButtonType = VRUIButtonType.VISIBILITY;

            port.msg.Send("ws_vruievent", e);
        }

        /// <summary>
        /// Only forwards, so the state changes with no event sent.
        /// </summary>
        internal void SetVisibility(bool visible)
        {
            SetButtonState(visible);
        }

        public void SetButtonState(bool visible)
        {
            // Updates the stored state as well as the sprite, so a later press flips from this
            // value.
            buttonGroupVisible = visible;
            if (!visible)
                buttonImage.sprite = buttonOffIcon;
            else
                buttonImage.sprite = buttonOnIcon;
        }

        public void SetHighlightState(bool highlighted)
        {
            backgroundImage.color = highlighted ? selectedColor : idleColor;
            // The icon turns black on the highlight colour and white otherwise.
            buttonImage.color = highlighted ? Color.black : Color.white;
        }
    }
}
