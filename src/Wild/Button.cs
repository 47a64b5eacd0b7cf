using System;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Commanly known as button, can be given a slider or callback code that is assgined 
    /// toggle the button turns on/off
    /// toggle momentaty the code turns to true as long as the mouse is held down
    /// command, is just a one time push, does the action and that is it, code is set to false
    /// </summary>
    public abstract class Buttonable : Ability, IGrabbable, IAbility, IPointerRayAbility {

        /// <summary>
        /// None matches no grab or touch handler, but OnPointerClick still runs the action whatever
        /// this is set to.
        /// </summary>
        protected enum ButtonEventType { OnTouch, OnDown, OnUp, OnDrag, None }

        [Header("Variables")]
        [Tooltip("Controls when the button action is executed in response to IGrabbable events.  Hardcoded to OnTouch by Switchable")]
        [SerializeField] protected ButtonEventType eventType = ButtonEventType.OnDown; 

        [Tooltip("Rumble devices when they focus on this object")]
        [SerializeField] private bool hapticsOnFocus = true;

        [Obsolete("Marking as deprecated due to poor implementation")]
        [Header("References")]
        protected CursorController currentCursor; // If a cursor is passed in here, we're entering a drag set. GC in draggable should set inactive to authorize behavior

        protected abstract string facetId { get; }

        /**Whether the cursor should be shown when hovering*/
        public bool ShowCursor { get { return true; } }

        public virtual string abilityId { get {return "Btn_";} }

        [Obsolete("Marking as deprecated due to poor implementation")]
        protected WorkspaceController currentSpace { get { return (WorkspaceController)currentCursor.tool.device.room.space; } }

        protected virtual void Start() { }

        public bool dragging { get { return currentCursor == null; } }

        public virtual bool isLocked {
            get { return false; }
        }

        public bool rumbleOnFocus{
            get { return hapticsOnFocus; }
            protected set { this.hapticsOnFocus = value; }
        }

        public void Setup(CursorController cursor, AxisConstraints axis) { }
        public bool IsInteractable(CursorController cursor) {
            // Touching gameObject on a destroyed component throws in Unity, so such a button
            // reports itself as not interactable.
            try{
                return this.gameObject.activeInHierarchy;
            }catch{
                return false;
            }
        }

        /// <summary>
        /// The cursor is stored on every enter, and OnTouch buttons fire again on each re-entry.
        /// </summary>
        public virtual bool OnCursorEnter(CursorController cursor) {
            currentCursor = cursor;
            if (eventType == ButtonEventType.OnTouch) {
                CallToAction();
            }
            return true; //Returns true if the cursor is overriden
        }

        public virtual bool OnCursorHold(CursorController cursor) {
            return true; //Returns true if the cursor is overriden
        }

        public virtual bool OnCursorExit(CursorController cursor) {
            currentCursor = null;
            return true; //Returns true if the cursor is overriden
        }

        public virtual void OnLayerJump( string layerKey ) { }


        public virtual void OnGrabDown(CursorController cursor) {
            // on change works on pinch down (if the mouth is on it, it doesnt matter if it is toggle/momentary
            if (eventType == ButtonEventType.OnDown) {
                CallToAction();
            }
        }

        public virtual void OnGrabHold(CursorController cursor) {
            // OnDrag fires on every hold call, so the action repeats for as long as the grab
            // lasts.
            if (eventType == ButtonEventType.OnDrag) {
                CallToAction();
            }
        }

        public virtual void OnGrabUp(CursorController cursor) {
            if (eventType == ButtonEventType.OnUp) {
                CallToAction();
            }
        }

        public void CancelGrab() { }

        public void ToggleTransformLock() { }

        protected virtual void CallToAction() { } // Do the action when toggling the button / clicking it

        public virtual void OnPointerRayEnter( TriggerController cursor ) {
            // A null facetId opts the button out of focus tracking and rumble. Enter and exit test
            // the same condition so each AddFocus has a matching RemoveFocus.
            if( facetId != null ) {
                cursor.player.AddFocus( this.facetId );
                if( this.rumbleOnFocus) {
                    cursor.device.Rumble( 150.0f );
                }
            }
        }

        public virtual void OnPointerRayExit( TriggerController cursor ) {
            if( facetId != null ) {
                cursor.player.RemoveFocus( this.facetId );
            }
        }

        public void OnPointerRayStay( TriggerController cursor ) { }

        public void OnPointerDown( TriggerController cursor, int button = 0 ) { }
        public void OnPointerHeld( TriggerController cursor, int button = 0 ) { }
        public void OnPointerUp( TriggerController cursor, int button = 0 ) { }
        public void OnPointerClick( TriggerController cursor, int button = 0 ) {
            // Clicks ignore eventType and always run the action.
            CallToAction();
        }


        protected virtual void OnDestroy() {
            // Sends this ability on the destroy channel so listeners can drop their references to
            // it.
            port.msg.GetChannel<IAbility>("ws_abl_dstr").Send(this);
        }

        public void DefaultPointerRaySetup() {
            // Each call adds another ColliderData, so calling it twice leaves two components on
            // the object.
            ColliderData cd = this.gameObject.AddComponent<ColliderData>();
            cd.raycastMask = Wildspace.RaycastMask.Touch;
        }
    }
}
