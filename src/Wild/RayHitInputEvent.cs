/*
 * Turns each frame's ray hit or miss into press-like phases, so ray contact can travel through the
 * input event path.
 */
using UnityEngine;

namespace Wild
{
    internal class RayHitInputEvent : InputEvent
    {
        public RaycastHit? raycastHit { get; protected set; }
        public ColliderData colliderData { get; protected set; }

        public RayHitInputEvent() : base(Type.RayHit, Source.Object, Action.Empty) { }


        /// <summary>
        /// Compares the previous hit with the new one. Gaining a hit gives Down, losing one gives
        /// Up, keeping one gives HeldDown, and no hit before or now gives Empty. Returns whether
        /// there is a phase to deliver.
        /// </summary>
        public bool Update(RaycastHit? raycastHit, ColliderData colliderData)
        {
            bool hadHit = this.raycastHit != null;
            bool hasHit = raycastHit != null;

            if (hadHit != hasHit)
            {
                if (!hadHit)
                {
                    action = Action.Down;
                }
                else if (!hasHit)
                {
                    action = Action.Up;
                }
                else
                {
                    action = Action.HeldDown;
                }
            }
            else
            {
                action = hasHit ? Action.HeldDown : Action.Empty;
            }

            this.colliderData = colliderData;
            this.raycastHit = raycastHit;

            return action != Action.Empty;
        }

        /// <summary>
        /// Advances one-shot phases without a new ray result: Down becomes HeldDown and Up becomes
        /// Empty.
        /// </summary>
        public bool Refresh()
        {
            if (action == Action.Down)
            {
                action = Action.HeldDown;
            }
            else if (action == Action.Up)
            {
                action = Action.Empty;
            }

            return action != Action.Empty;
        }
    }
}
