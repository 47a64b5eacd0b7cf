/*
 * The expand/collapse arrow of an accordion group, labelling every event it sends with the
 * ACCORDION button type and its row index. Pressing flips buttonGroupOpen, rotates the arrow and
 * sends a Press event whose selected field holds the new open state. Hover enter, stay and exit
 * events match the base ones with the row index added. SetButtonState lets the owning group set
 * the arrow without sending an event, and SetHighlightState recolours the background and arrow.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Wild
{
    public class VRUIVisibilityGroupButton : VRUIInteractable
    {
        [SerializeField]
        private Image buttonImage;
        [SerializeField]
        protected VRUIButtonType buttonType;
        [SerializeField]
        protected Color idleColor = Color.white;
        [SerializeField]
        protected Color selectedColor = Color.black;
        [SerializeField]
        protected Image backgroundImage;

        public bool buttonGroupOpen { get; private set; }

        private int rowIndex;

        /// <summary>
        /// VRUIVisibilityGroup calls this with rowIndex -1 and a closed starting state.
        /// </summary>
        public void Init(string pid, int index, int rowIndex, bool buttonState)
        {
            groupLayoutIndex = index;
            buttonGroupOpen = buttonState;
            this.rowIndex = rowIndex;
            Init(pid);
        }

        protected override void CursorButtonDown(TriggerController cursor)
        {
            // Flipped before the event is built, so selected is true when the press opens the
            // group.
            buttonGroupOpen = !buttonGroupOpen;
            SetButtonState(buttonGroupOpen);
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.secondGroupIndex = rowIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiPanelType = uiPanelType;
            e.uiEventType = VRUIEventType.Press;
            e.selected = buttonGroupOpen;
            e.cursor = cursor;
            // Every event from this button is labelled ACCORDION, whatever the serialized
            // buttonType field holds.
            e.uiButtonType = VRUIButtonType.ACCORDION;

            port.msg.Send("ws_vruievent", e);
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
            // Unlike the base, this passes rowIndex in secondGroupIndex alongside the hover data.
            e.raycastDir = cursor.pointerRaycastDir;
            e.cursor = cursor;
            e.uiButtonType = VRUIButtonType.ACCORDION;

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
            e.uiButtonType = VRUIButtonType.ACCORDION;

            port.msg.Send("ws_vruievent", e);
        }

        protected override void CursorExit(TriggerController cursor)
        {
            // The exit event has no cursor position or ray direction.
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.secondGroupIndex = rowIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiEventType = VRUIEventType.Hover;
            e.uiPanelType = uiPanelType;
            e.selected = false;
            e.cursor = cursor;
            e.uiButtonType = VRUIButtonType.ACCORDION;

            port.msg.Send("ws_vruievent", e);
        }

        public void SetButtonState(bool expanded)
        {
            buttonGroupOpen = expanded;
            if (buttonGroupOpen)
            {
                // Open turns the arrow a quarter turn about z (-90 degrees); closed returns it to
                // identity.
                buttonImage.rectTransform.localRotation = Quaternion.Euler(0, 0, -90);
            }
            else
            {
                buttonImage.rectTransform.localRotation = Quaternion.identity;
            }
        }

        public void SetHighlightState(bool highlighted)
        {
            backgroundImage.color = highlighted ? selectedColor : idleColor;
            // Arrow black on the highlight colour, white otherwise.
            buttonImage.color = highlighted ? Color.black : Color.white;
        }

       
    }
}
