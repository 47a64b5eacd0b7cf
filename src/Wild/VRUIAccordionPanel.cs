/*
 * Turns cursor release and hold on a row area into "ws_vruievent" messages tagged with the group
 * index, person id and UI types.
 */
namespace Wild
{
    //Handles events related to clicking anywhere on a specific row (not the individual buttons)
    public class VRUIAccordionPanel : VRUIInteractable
    {
        public void Init(string pid, int index)
        {
            groupLayoutIndex = index;
            Init(pid);
        }

        /// <summary>
        /// A release without a grab sends Press with selected true; a release after a grab sends
        /// Grab with selected false, which ends the drag.
        /// </summary>
        protected override void CursorButtonUp(TriggerController cursor)
        {
            VRUIInteractableEvent payload = new VRUIInteractableEvent();
            payload.groupIndex = groupLayoutIndex;
            payload.personId = personId;
            payload.uiType = uiType;
            payload.uiPanelType = uiPanelType;
            payload.cursor = cursor;
            if (!grabbed)
            {
                payload.uiEventType = VRUIEventType.Press;
                payload.selected = true;
            }
            else
            {
                payload.uiEventType = VRUIEventType.Grab;
                payload.selected = false;
            }
            port.msg.Send("ws_vruievent", payload);
        }

        /// <summary>
        /// While held, Grab is sent with selected true, marking the drag as active.
        /// </summary>
        protected override void CursorButtonHeld(TriggerController cursor)
        {
            VRUIInteractableEvent payload = new VRUIInteractableEvent();
            payload.groupIndex = groupLayoutIndex;
            payload.personId = personId;
            payload.uiType = uiType;
            payload.uiPanelType = uiPanelType;
            payload.uiEventType = VRUIEventType.Grab;
            payload.selected = true;
            payload.cursor = cursor;
            port.msg.Send("ws_vruievent", payload);
        }
    }
}
