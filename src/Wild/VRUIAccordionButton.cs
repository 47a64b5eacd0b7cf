/*
 * A toggle button that flips its open state on a cursor press, rotates its arrow image to match,
 * and sends a Press event on "ws_vruievent" with its group index and new state. SetButtonState and
 * SetHighlightState change only the flag and the visuals and send nothing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    //Used to open/close groups in the VRUI Accordion.
    public class VRUIAccordionButton : VRUIInteractable
    {
        [SerializeField] private Image buttonImage;
        [SerializeField] protected Image backgroundImage;

        [SerializeField] protected Color idleColor = Color.white;
        [SerializeField] protected Color selectedColor = Color.black;

        public bool buttonGroupOpen { get; private set; }

        //Inits button
        public void Init(string pid, int index, bool buttonState)
        {
            // Sets the index and initial flag without touching the rotation; VRUIAccordionGroup
            // follows with ToggleAccordion, which applies it.
            groupLayoutIndex = index;
            buttonGroupOpen = buttonState;
            Init(pid);
        }

        //Mirrors parent group container
        protected override void CursorButtonDown(TriggerController cursor)
        {
            // Flips locally before sending, so the arrow shows the new state at once;
            // payload.selected carries the new open flag.
            buttonGroupOpen = !buttonGroupOpen;
            SetButtonState(buttonGroupOpen);
            VRUIInteractableEvent payload = new VRUIInteractableEvent();
            payload.groupIndex = groupLayoutIndex;
            payload.personId = personId;
            payload.uiType = uiType;
            payload.uiPanelType = uiPanelType;
            payload.uiEventType = VRUIEventType.Press;
            payload.selected = buttonGroupOpen;
            payload.cursor = cursor;
            port.msg.Send("ws_vruievent", payload);
        }

        //Sets button rotatation, rows not visible, arrow left
        public void SetButtonState(bool expanded)
        {
            buttonGroupOpen = expanded;
            if (buttonGroupOpen)
            {
                // Expanded turns the arrow -90 degrees about z; collapsed restores the unrotated
                // pose.
                buttonImage.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -90f);
            }
            else
            {
                buttonImage.rectTransform.localRotation = Quaternion.identity;
            }
        }

        public void SetHighlightState(bool highlighted)
        {
            // Highlighting swaps both colors: the background uses selectedColor and the arrow
            // turns black.
            backgroundImage.color = highlighted ? selectedColor : idleColor;
            buttonImage.color = highlighted ? Color.black : Color.white;
        }
    }
}
