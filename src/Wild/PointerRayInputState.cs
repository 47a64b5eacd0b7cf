using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Track input state for a pointer ray target.
    /// Ensures paired events are sent, even if a new target comes in.
    /// 
    /// Events:
    /// * (Enter): Pointer enters a new target for the first time.
    /// * (Stay): Pointer remains over a valid target.
    /// * Down: A button was pressed while pointer is on a valid target, or not yet released.
    /// * Held: Called when a button is held down.
    /// * Up: A button was released, paired with Down.
    /// * (Exit): Pointer leaves a valid target.
    ///
    /// Rules:
    ///
    /// * Exit will only be called after Enter.
    /// * (P) Stay can only be called after Enter, and some number (possibly 0) of Stay events.
    /// * (B) Up will only be called after Down.
    /// * Down will only be called after Enter (if a button wasn't already down) or Down
    /// * (B|H) Up or Held will only be called on the current focus target.
    ///
    /// 
    /// An example sequence:
    ///
    /// * Event: Mouse1Down(Target 1)
    ///   * -- (Down -  OnPointerDown(_, 1)) - No Target Bound
    /// * Event: Render()
    ///   * Enter(Target 1) - No Target Intersected
    ///   * Stay(Target 1) - Target 1 Intersected
    /// * Event: Mouse0Down(Target 1)
    ///   * -- No Change (target 1 == target 1)
    ///   * Down(Target 1, Mouse 0) (targets are the same)
    ///   * -- No Change (already bound, and held down)
    ///   * Stay(Target 1) - Target 1 Intersected
    /// * Event: Mouse1Up(Target 1)
    ///   * -- Up(Target 1, Mouse 1) - No Target Bound
    /// * Event: Render()
    ///   * Up(Target 1, Mouse 0) (Targets are the same) (no longer held down)
    ///   * Down(Target 1, Mouse 0) (targets are the same)
    ///   * Held(Target 1) - Target 1 (Still) Focused
    ///   * Stay(Target 1) - Target 1 Intersected
    /// * Render()
    ///   * Exit(Target 1) - Target 1 no longer Intersected
    ///   * (No events sent.. we're not bound to anything...)
    /// * Event: Mouse1Up(Target 1) - No Target (not bound, and no intersections..)
    /// * Event: Mouse0Up(Target 1) - Ends this event sequence
    ///   * Click(Target 1, Mouse 0) - Target 1 no longer Intersected!
    ///   * Up(Target 1, Mouse 0) (Targets are the same) (no longer held down)
    ///   
    /// ** Event: Enter(Target 2) - New target is bound
    /// * Event: Mouse0Down(Target 2)
    ///   * Enter(Target 2)
    ///   * Stay(Target 2) - Target 2 Intersected
    ///   * Target 2 is Bound!
    ///   * Down(Target 2, Mouse 0) ((above ordering means these are the same)
    ///   * -- No Change (already bound, and held down)
    ///   * Stay(Target 2) - Target 2 Intersected
    /// * Event: Mouse0Up(Target 2)
    ///   * Exit(Target 2) - Target 2 no longer Intersected
    ///   * Up(Target 2, Mouse 0) (Targets are the same) (no longer held down)
    ///   * Exit(Target 2), Up(Target 2, Mouse 0) - Forced to ne sent or pairing becomes difficult
    ///   * Target 2 is No Longer Bound
    /// </summary>
    /// <summary>Pointer ray buttons (the button index of IPointerRayAbility's events).</summary>
    internal static class PointerRayInputKey
    {
        public const int Click = 0;
    }

    /// <summary>
    /// Tracks the hovered target and a focus target bound on the first button press. buttonDownMask
    /// holds one bit per pressed button.
    /// </summary>
    internal class PointerRayInputState
    {
        public IPointerRayAbility pointerTarget;
        public IPointerRayAbility focusTarget;
        uint buttonDownMask;

        private void UpdateTarget(TriggerController cursor, IPointerRayAbility target)
        {
            // Exit of the old target is sent before Enter of the new one. Stay fires only while
            // the same non-null target stays hovered.
            var oldtarget = this.pointerTarget;
            if (oldtarget != target)
            {
                this.pointerTarget = target;
                // Oldtarget != newTarget
                oldtarget?.OnPointerRayExit(cursor);
                // Targets are different
                target?.OnPointerRayEnter(cursor);
            }
            else if(target != null)
            {
                // Old target == new target
                target.OnPointerRayStay(cursor);
            }
        }

        /// <summary>
        /// Handle every frame. Tracks pointer enter, stay, and exits.
        /// </summary>
        public void UpdatePointerTarget(TriggerController cursor, IPointerRayAbility pointerTarget)
        {
            UpdateTarget(cursor, pointerTarget);
        }

        /// <summary>
        /// Focus is bound only when no button is down. If nothing is hovered, the press is ignored
        /// and its bit is not set, so the matching Up also returns false. A second Down of an
        /// already held button sends nothing.
        /// </summary>
        public bool PointerDown(TriggerController cursor, int button = 0)
        {
            // Handle transition from no-buttons held to button held
            // Need to bind the target...
            if(buttonDownMask == 0 && focusTarget == null)
            {
                if(pointerTarget == null)
                {
                    return false;
                }
                this.focusTarget = pointerTarget;
            }
            // Buttons must be 0 to 31. C# masks the shift count to 5 bits, so button 32 would
            // alias button 0.
            var buttonMask = 1u << button;
            if ((buttonDownMask & buttonMask) == 0)
            {
                buttonDownMask |= buttonMask;
                focusTarget.OnPointerDown(cursor, button);
				return true;
            }
            return false;
        }

        public bool PointerHeld(TriggerController cursor, int button = 0)
        {
            var buttonMask = 1u << button;
            if(focusTarget != null && (buttonDownMask & buttonMask) != 0)
            {
                focusTarget.OnPointerHeld(cursor, button);
				return true;
            }
            return false;
        }

        /// <summary>
        /// Focus is kept until every button is up. Releasing button 0 while button 1 is held leaves
        /// the same focus target.
        /// </summary>
        public bool PointerUp(TriggerController cursor, int button = 0)
        {
            var buttonMask = 1u << button;
            var newButtonMask = buttonDownMask;
            if ((buttonDownMask & buttonMask) == 0)
            {
                return false;
            }
            newButtonMask &= ~buttonMask;
            // Can't call from null
            this.buttonDownMask = newButtonMask;
            var trigger = focusTarget;
            if (trigger == null)
            {
                return false;
            }
            trigger.OnPointerUp(cursor, button);
            // Send OnClick if we're ending on a target we were down on initially
            if (trigger == pointerTarget)
            {
                trigger.OnPointerClick(cursor, button);
            }
            // If we're up on all buttons...
            if (newButtonMask == 0)
            {
                // End hold with focus target!
                focusTarget = null;
            }
            return true;
        }
    }
}
