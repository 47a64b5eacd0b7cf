/*
 * Lets a world-space UI panel be used by VR trigger controllers pointing rays at it. Start must
 * run first: it adds an event system, an input module, a tool input and a raycaster, and links
 * them. Bind must be called before pointer events arrive, since it opens the channel that Move,
 * Focused and Unfocused events go out on. Only one trigger owns the panel at a time, in
 * currentTrigger. Each ray hit is projected onto the panel plane and turned into a cursor position
 * for the input module. Button 0 press and release become one-frame flags that are cleared after
 * each event system update.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using Port;
using static Port.Msg.Router;

namespace Wild
{
    public class UIPanelAbilities : WildspaceComponent, IPointerRayAbility
    {
        private UIPanelEventSystem eventSystem;
        private UIPanelToolInput input;
        private UIPanelVRInputModule inputModule;
        
        private Channel<UIEvent> uiEventChannel;

        private TriggerController currentTrigger;
        /// <summary>
        /// True while the owning trigger holds button 0; it blocks other triggers from taking focus
        /// until release.
        /// </summary>
        private bool currentTriggerDown = false;

        public bool ShowCursor {
            get {
                // Always false, so no cursor is requested for this panel.
                return false;
            }
        }
        
        void Start()
        {
            var obj = gameObject;
            eventSystem = obj.AddComponent<UIPanelEventSystem>();
            eventSystem.AfterUpdate += EventSystem_AfterUpdate;
            inputModule = obj.AddComponent<UIPanelVRInputModule>();
            input = obj.AddComponent<UIPanelToolInput>();
            inputModule.m_raycaster = obj.AddComponent<UIPanelRaycaster>();
            inputModule.inputOverride = input;
            inputModule.OnRumble += OnRumble;
        }

        void EventSystem_AfterUpdate() {
            // Clearing here makes each press or release visible to exactly one event system
            // update.
            if (input.cursorDown) input.cursorDown = false;
            if (input.cursorUp) input.cursorUp = false;
        }

        public void Bind(string id)
        {
            // Channel name is the id plus "_uip", so "panelA" sends on "panelA_uip".
            uiEventChannel = port.msg.GetChannel<UIEvent>(id+"_uip");
        }

        void OnRumble(int cursorId, float amount) {
            // Only cursor id 0 is routed, and it goes to the owning trigger's device.
            if (cursorId == 0 && currentTrigger) {
                currentTrigger.device.Rumble(amount);
            }
        }
        
        private Vector2 LocalToScreenCoords(Vector2 localPos) {
            var canvas = inputModule.m_raycaster.canvas;
            if (canvas.transform is RectTransform rt) {
                var canvasSize = rt.rect.size;
                var screenSize = canvas.pixelRect.size;
                // Example: a 200x100 canvas rect with an 800x400 pixel rect scales local (10,5) to
                // (40,20).
                return Vector2.Scale(localPos, new Vector2(screenSize.x / canvasSize.x, screenSize.y / canvasSize.y));
            }
            return localPos;
        }

        void UpdateCursorPos(TriggerController trigger) {
            // The plane passes through the panel's origin and faces its forward axis; a ray that
            // is parallel or points away fails Raycast and leaves the cursor unchanged.
            var plane = new Plane(transform.forward, transform.position);
            var worldRay = new Ray(trigger.transform.position, trigger.transform.TransformVector(trigger.pointerRaycastDir));
            if (plane.Raycast(worldRay, out var rayDist)) {
                // The cast to Vector2 drops the local z, which is near zero on the plane.
                Vector2 localPos = transform.InverseTransformPoint(worldRay.GetPoint(rayDist));
                input.cursorPosition = LocalToScreenCoords(localPos);
                uiEventChannel.Send(new UIEvent {
                        type = UIEvent.Type.Move,
                        coords = localPos,
                        data = trigger
                    });
            }
        } 

        void PointerEnter(TriggerController trigger) {
            // Unity's overloaded bool means a destroyed trigger also counts as no owner.
            if (!currentTrigger) {
                // The owner is set before the Focused event, so it is already in place when that
                // event is handled.
                currentTrigger = trigger;
                inputModule.ActivateModule();
                input.cursorPresent = true;
                uiEventChannel.Send(new UIEvent {
                        type = UIEvent.Type.Focused,
                        data = trigger
                    });
                UpdateCursorPos(trigger);
            }
        }

        void PointerUpdate(TriggerController trigger) {
            if (trigger == currentTrigger) {
                UpdateCursorPos(trigger);
            }
        }

        void PointerExit(TriggerController trigger) {
            // Exits from triggers that do not own the panel are ignored.
            if (trigger == currentTrigger) {
                uiEventChannel.Send(new UIEvent {
                        type = UIEvent.Type.Unfocused,
                        data = trigger
                    });
                input.cursorPresent = false;
                inputModule.DeactivateModule();
                currentTrigger = null;
            }
        }

        void PointerButtonDown() {
            input.cursorDown = true;
        }

        void PointerButtonUp() {
            input.cursorUp = true;
        }
        
        void TakeFocus(TriggerController trigger)
        {
            if (trigger != currentTrigger)
            {
                PointerExit(currentTrigger);
                PointerEnter(trigger);
            }
        }

        public void OnPointerRayEnter(TriggerController cursor) {
            // Unity's overloaded bool is false after destruction, so callbacks that arrive late
            // are dropped.
            if (!this)
            {
                return;
            }
            PointerEnter(cursor);
        }

        public void OnPointerRayStay(TriggerController cursor) {
            if (!this)
            {
                return;
            }
            PointerUpdate(cursor);
        }

        public void OnPointerRayExit(TriggerController cursor) {
            if (!this)
            {
                return;
            }
            PointerExit(cursor);
        }

        public void OnPointerDown(TriggerController cursor, int button) {
            if (!this)
            {
                return;
            }
            if (button == 0) {
                // A different trigger takes over only when no press is in progress, so a drag by
                // the owner cannot be taken away.
                if (!currentTriggerDown && cursor != currentTrigger) {
                    TakeFocus(cursor);
                }
                currentTriggerDown = true;
                PointerButtonDown();                
            }
        }

        public void OnPointerUp(TriggerController cursor, int button) {
            if (!this)
            {
                return;
            }
            // Releases from non-owning triggers are ignored, so only the owner can clear
            // currentTriggerDown.
            if (cursor == currentTrigger && button == 0) {
                currentTriggerDown = false;
                PointerButtonUp();
            }
        }

        /// <summary>
        /// Held and click are not used; input goes through the down and up flags.
        /// </summary>
        public void OnPointerHeld(TriggerController cursor, int button) {
        }

        public void OnPointerClick(TriggerController cursor, int button) {
        }
    }
}
