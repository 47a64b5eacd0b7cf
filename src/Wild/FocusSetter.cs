/*
 * Turns pointer events on a UI element into focus on the assigned ModelViewer: a press starts
 * focus and leaving the element ends it. While the button is held, leaving only records lostFocus
 * and focus ends on release instead, so dragging out of the element keeps the viewer focused until
 * the drag finishes.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Wild
{
    public class FocusSetter : WildspaceComponent, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public ModelViewer viewer;

        public bool deferFocusEnd = false;
        public bool lostFocus = false;

        public void OnPointerExit(PointerEventData eventData)
        {
            if(deferFocusEnd)
            {
                lostFocus = true;
            }
            else
            {
                OnFocusEnd();
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            OnFocusStart();
            deferFocusEnd = true;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if(lostFocus && deferFocusEnd)
            {
                OnFocusEnd();
            }

            deferFocusEnd = false;
        }


        public void OnFocusStart()
        {
            viewer.SetFocus(true);
            lostFocus = false;
        }

        public void OnFocusEnd()
        {
            viewer.SetFocus(false);
        }
    }
}
