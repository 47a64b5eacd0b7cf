/*
 * Sends "ws_mouseinview" as true when the pointer enters this UI element and as false when it
 * leaves. Listeners can use it to tell whether the pointer is over the element.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Port;

namespace Wild {
    class View3DUIHandler : WildUIBehaviour, IPointerEnterHandler, IPointerExitHandler {

		public void OnPointerEnter(PointerEventData eventData) {
            port.msg.Send<bool>("ws_mouseinview", true);
        }

        public void OnPointerExit(PointerEventData eventData) {
            port.msg.Send<bool>("ws_mouseinview", false);
        }
    }
}
