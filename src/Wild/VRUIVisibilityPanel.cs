/*
 * A header panel that tells a short click from a grab using the base hold timer. While the button
 * is down it sends a Grab event with selected true on every held call, before and after the 0.3
 * second mark. On release it sends Press with selected true if the grab threshold was never
 * reached, or Grab with selected false to end a grab.
 */
using UnityEngine;
using TMPro;

namespace Wild
{
    public class VRUIVisibilityPanel : VRUIInteractable
    {
        /// <summary>
        /// VRUIVisibilityGroup and VRUIVisibilityRow call this with their own group index.
        /// </summary>
        public void Init(string pid, int index)
        {
            groupLayoutIndex= index;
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
            // grabbed is still set here because the base clears it only after this hook returns.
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
    }
}
