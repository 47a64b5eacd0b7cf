/*
 * Turns Unity EventSystem pointer callbacks on a GameObject into C# events carrying
 * UIPointerEventData. That data holds the pointer id and the active input module as
 * IUIPointerInput, or null when the module is not one. UIButtonBaseElementVC.Bind adds this
 * component and subscribes to the four events. Enter, exit and click also still fire serialized
 * int events carrying id; pointer down has no such event.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using System;

namespace Wild
{
    class UIPanelButtonAbility : UIBehaviour, 
        IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler {
        /// <summary>
        /// Value passed to the serialized int events; the C# events do not carry it.
        /// </summary>
        public int id;
    
        [SerializeField]
        [Obsolete]
        UIPanelButtonEvent OnClick;
        [SerializeField]
        [Obsolete]
        UIPanelButtonEvent OnEnter;
        [SerializeField]
        [Obsolete]
        UIPanelButtonEvent OnExit;

        public event Action<UIPointerEventData> OnClickListeners;
        public event Action<UIPointerEventData> OnEnterListeners;
        public event Action<UIPointerEventData> OnExitListeners;
        public event Action<UIPointerEventData> OnPointerDownListeners;

        public void OnPointerEnter(PointerEventData eventData) {
            // Serialized listeners run before the C# listeners.
            OnEnter?.Invoke(id);//Obsolete
            OnEnterListeners?.Invoke(new UIPointerEventData(eventData.pointerId, 
                eventData.currentInputModule as IUIPointerInput));
        }

        public void OnPointerExit(PointerEventData eventData) {
            OnExit?.Invoke(id);//Obsolete
            OnExitListeners?.Invoke(new UIPointerEventData(eventData.pointerId,
                eventData.currentInputModule as IUIPointerInput));
        }

        public void OnPointerClick(PointerEventData eventData) {
            OnClick?.Invoke(id);//Obsolete
            OnClickListeners?.Invoke(new UIPointerEventData(eventData.pointerId, 
                eventData.currentInputModule as IUIPointerInput));
        }

        public void OnPointerDown(PointerEventData eventData) {
            // A new UIPointerEventData is built per callback, so listeners never share one between
            // events.
            OnPointerDownListeners?.Invoke(new UIPointerEventData(eventData.pointerId, 
                eventData.currentInputModule as IUIPointerInput));
        }

        [Serializable]
        public class UIPanelButtonEvent : UnityEvent<int> {}
    }
}
