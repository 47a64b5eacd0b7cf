/*
 * Base for VR UI elements driven by a pointer ray, turning raw pointer callbacks into events sent
 * as "ws_vruievent" messages. Ray enter and stay send Hover events with selected true, and exit
 * sends one with selected false. Button down, held and up pass through private handlers that run a
 * hold timer and then call virtual hooks that subclasses override. An exit that comes while the
 * button is down is held back until release, so the closing hover event follows the button-up.
 * Only button 0 is handled, and Init(pid) sets the person id stamped on every event.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wild
{
    public class VRUIInteractableEvent
    {
        public TriggerController cursor;
        public VRUIInteractable.VRUIType uiType;
        public VRUIInteractable.VRUIPanelype uiPanelType;
        public VRUIInteractable.VRUIEventType uiEventType;
        public VRUIInteractable.VRUIButtonType uiButtonType;
        public string personId;
        public int groupIndex;
        /// <summary>
        /// Stays -1 unless a subclass sets a row index.
        /// </summary>
        public int secondGroupIndex = -1;
        public bool selected;
        public Vector3 cursorPos;
        public Vector3 raycastDir;
    }

    public abstract class VRUIInteractable : WildspaceComponent, IPointerRayAbility
    {
        public enum VRUIType
        {
            BUTTON, HEADER, ROW,
            Button = BUTTON, Panel = HEADER, ScrollPanel = ROW // a group's header panel; a row of the scrolling list
        }
        public enum VRUIPanelype
        {
            Inspect, Visibility
        }
        public enum VRUIEventType
        {
            Press, Hover, Grab,
            /// <summary>
            /// Same value as Press, so both names compare equal.
            /// </summary>
            ButtonPress = Press
        }
        public enum VRUIButtonType
        {
            NONE, ACCORDION, VISIBILITY
        }
        protected int groupLayoutIndex;
        public VRUIType uiType;
        public VRUIPanelype uiPanelType;
        public VRUIButtonType uiButtonType;
        protected string personId;
        private bool pointerDown;
        private bool pointerExited;
        private bool mightGrab;
        protected bool grabbed;
        /// <summary>
        /// Seconds the button must stay down before a press counts as a grab.
        /// </summary>
        protected const float grabTime = 0.3f;
        protected float lastGrabTime = 0f;
        /// <summary>
        /// Always false for every element of this type.
        /// </summary>
        public bool ShowCursor { get { return false; } }

        public bool hapticsOnFocus = true;

        public void Init(string pid)
        {
            personId = pid;
        }

        protected virtual void CursorEnter(TriggerController cursor)
        {
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiEventType = VRUIEventType.Hover;
            e.uiPanelType = uiPanelType;
            e.selected = true;
            e.cursorPos = cursor.transform.position;
            e.raycastDir = cursor.pointerRaycastDir;
            e.cursor = cursor;

            // Every hover event carries the cursor's world position and ray direction as well as
            // the cursor itself.
            port.msg.Send("ws_vruievent", e);
        }

        protected virtual void CursorUpdate(TriggerController cursor)
        {
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiEventType = VRUIEventType.Hover;
            e.uiPanelType = uiPanelType;
            e.selected = true;
            e.cursorPos = cursor.transform.position;
            e.raycastDir = cursor.pointerRaycastDir;
            e.cursor = cursor;

            port.msg.Send("ws_vruievent", e);
        }

        /// <summary>
        /// cursorPos and raycastDir are left at their default zero vectors here.
        /// </summary>
        protected virtual void CursorExit(TriggerController cursor)
        {
            VRUIInteractableEvent e = new VRUIInteractableEvent();
            e.groupIndex = groupLayoutIndex;
            e.personId = personId;
            e.uiType = uiType;
            e.uiEventType = VRUIEventType.Hover;
            e.uiPanelType = uiPanelType;
            e.selected = false;
            e.cursor = cursor;

            port.msg.Send("ws_vruievent", e);
        }

        /// <summary>
        /// Empty by default; subclasses override these three hooks to react to the button.
        /// </summary>
        protected virtual void CursorButtonDown(TriggerController cursor)
        {

        }

        protected virtual void CursorButtonHeld(TriggerController cursor)
        {

        }

        protected virtual void CursorButtonUp(TriggerController cursor)
        {

        }

        private void HandleCursorButtonDown(TriggerController triggerController)
        {
            lastGrabTime = Time.time;
            // Arms the grab timer; the hook runs after it so subclasses see the press time.
            mightGrab = true;
            CursorButtonDown(triggerController);
        }

        private void HandleCursorButtonHeld(TriggerController triggerController)
        {
            // Example: pressed at t=5.00, a held call at 5.20 leaves mightGrab set; one at 5.31
            // clears it and sets grabbed, which happens only once per press.
            if (mightGrab && (Time.time - lastGrabTime) >= grabTime)
            {
                mightGrab = false;
                grabbed = true;
            }
            // Runs on every held call, before and after the threshold.
            CursorButtonHeld(triggerController);
        }

        private void HandleCursorButtonUp(TriggerController triggerController)
        {
            // The hook runs before the flags are reset, so subclasses can read grabbed to tell a
            // click from a grab.
            CursorButtonUp(triggerController);
            mightGrab = false;
            grabbed = false;
        }

        public void OnPointerRayEnter(TriggerController cursor)
        {
            // Unity's overloaded bool check: a destroyed component ignores the callback.
            if (!this) { return; }
            pointerExited = false;
            CursorEnter(cursor);
            if (hapticsOnFocus)
                cursor.device.Rumble(150);
        }

        public void OnPointerRayStay(TriggerController cursor)
        {
            if (!this) { return; }
            CursorUpdate(cursor);
        }

        public void OnPointerRayExit(TriggerController cursor)
        {
            pointerExited = true;
            // A pressed element keeps its hover state; the exit event is sent from OnPointerUp.
            if (!pointerDown)
                CursorExit(cursor);
        }

        public void OnPointerDown(TriggerController cursor, int button = 0)
        {
            if (!this || button != 0) { return; }
            pointerDown = true;
            HandleCursorButtonDown(cursor);
        }

        public void OnPointerHeld(TriggerController cursor, int button = 0)
        {
            if (button != 0) { return; }
            HandleCursorButtonHeld(cursor);
        }

        public void OnPointerUp(TriggerController cursor, int button = 0)
        {
            if (button != 0) { return; }
            pointerDown = false;
            HandleCursorButtonUp(cursor);
            // Sends the exit that was held back because the ray left while the button was down.
            if (pointerExited)
                CursorExit(cursor);
        }

        /// <summary>
        /// Clicks are ignored; press and grab come from the down, held and up callbacks instead.
        /// </summary>
        public void OnPointerClick(TriggerController cursor, int button = 0)
        {

        }
    }
}
