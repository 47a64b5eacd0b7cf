/*
 * A base class for grabbables that can be flung. Grab-down starts device velocity tracking and
 * cancels any throw in flight. On grab-up, the recent velocity history decides between a throw and
 * ReleaseObject. A throw gives the rigidbody scaled velocities with gravity and collisions off,
 * and a coroutine sends the transform every frame for up to three seconds. The coroutine then
 * releases, resets and calls ThrowComplete. Subclasses supply the transport through SendTransform
 * and the hooks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public abstract class Throwable : Grabbable
    {
        public bool throwing { get; protected set; }
        /// <summary>
        /// Velocity samples older than 0.07 s are ignored, a throw needs at least 1 m/s, its
        /// velocity is multiplied by 1.5, and the flight lasts at most 3 s.
        /// </summary>
        private const float THROW_VELOCITY_HISTORY_SECONDS = 0.07f;
        private const float THROW_VELOCITY_THRESHOLD_METERS_PER_SECOND = 1.0f;
        private const float THROW_MULTIPLIER = 1.5f;
        private const float THROW_SECONDS = 3;
        protected bool canThrow = true;
        protected Rigidbody _rigid;
        /// <summary>
        /// The Rigidbody is looked up on grabTransform on first use and cached; the Unity null
        /// check looks it up again if the component was destroyed.
        /// </summary>
        protected Rigidbody rigid { get => _rigid ? _rigid : (_rigid = grabTransform.gameObject.GetComponent<Rigidbody>()); }

        protected override void Awake() {
            base.Awake();
            throwing = false;
        }

        public void Init() {
            ResetThrow();
        }

        public override void OnGrabDown(CursorController cursor) {
            base.OnGrabDown(cursor);
            if (dragging)
                CancelThrow();
            cursor.tool.device.StartVelocityTracking();
        }

        /// <summary>
        /// Walks the history in its enumeration order, adding each sample's time step after
        /// checking it. With 0.02 s steps, samples at accumulated 0, 0.02, 0.04 and 0.06 s are
        /// checked, and the fifth is refused at 0.08 s. The first sample at or above 1 m/s is
        /// returned as the throw velocity.
        /// </summary>
        static bool ShouldThrow(ValueHistory<Vector3> velocityHistory, out Vector3 velocity) {
            var history = velocityHistory;
            float time = 0;
            foreach (var v in history) {
                if (time >= THROW_VELOCITY_HISTORY_SECONDS) {
                    velocity = default;
                    return false;
                }
                var vel = v.Item2.magnitude;
                if (vel >= THROW_VELOCITY_THRESHOLD_METERS_PER_SECOND) {
                    velocity = v.Item2;
                    return true;
                }
                time += v.Item1;
            }
            velocity = default;
            return false;
        }

        public override void OnGrabUp(CursorController cursor) {

            // If any of these checks fails, neither a throw nor ReleaseObject happens here. If
            // StartThrow returns false, throwing stays false and ReleaseObject is not called.
            if (dragging && !scaling && currentCursor != null) {
                if (!lockMovement) {
                    if (IsInteractable(cursor)) {
                        if (!isLocked) {

                            throwing = false;
                            var dev = cursor.tool.device;
                            var velocity = dev.localVelocity;
                            var angVelocity = dev.localAngularVelocity;
                            var mag = velocity.magnitude;
                            var angMag = angVelocity.magnitude;
                            var deVelBuff = dev.velocityHistory;

                            // The chosen velocity is room-local. It is turned into world space,
                            // scaled by 1.5 and expressed in grabTransform's parent space, and
                            // StartThrow converts it back to world.
                            bool shouldThrow = ShouldThrow(deVelBuff, out var tempRemoveName);
                            if (this.canThrow && shouldThrow) {
                                var bt = grabTransform;
                                if (StartThrow(
                                    bt.parent.InverseTransformDirection(dev.room.transform.TransformVector(tempRemoveName * THROW_MULTIPLIER)),
                                    bt.parent.InverseTransformDirection(dev.angularVelocity)
                                )) {
                                    throwing = true;
                                    StartCoroutine(ThrowUpdateCoroutine(THROW_SECONDS));
                                }
                            }
                            else {
                                ReleaseObject();
                            }
                        }
                    }
                }
            }

            // The base handler runs after the throw decision, and velocity tracking stops last.
            base.OnGrabUp(cursor);
            cursor.tool.device.StopVelocityTracking();
        }

        /// <summary>
        /// ReleaseObject runs while throwing is still true. ResetThrow then clears it, and
        /// ThrowComplete fires only for a throw still in progress.
        /// </summary>
        private void OnThrowComplete() {
            ReleaseObject();
            if (throwing) {
                ResetThrow();
                ThrowComplete();
            }
        }

        /// <summary>
        /// Velocities arrive in parent-local space and are applied in world space. A subclass can
        /// return false to refuse the throw.
        /// </summary>
        protected virtual bool StartThrow(Vector3 velocity, Vector3 angularVelocity) {
            rigid.isKinematic = false;
            rigid.useGravity = false;
            rigid.detectCollisions = false;
            rigid.velocity = grabTransform.parent.TransformDirection(velocity);
            rigid.angularVelocity = grabTransform.parent.TransformDirection(angularVelocity);
            return true;
        }

        protected virtual void UpdateThrow() {
            SendTransform(grabTransform.localPosition, grabTransform.localRotation, grabTransform.localScale);
        }

        /// <summary>
        /// Clearing throwing ends the coroutine loop, and its final check then skips
        /// OnThrowComplete, so ThrowComplete does not run for a cancelled throw.
        /// </summary>
        public virtual void CancelThrow() {
            if (throwing) {
                ResetThrow();
            }
        }

        protected virtual void ReleaseObject() { }

        protected virtual void ThrowComplete() { }

        protected virtual void ResetThrow() {
            throwing = false;
            rigid.isKinematic = true;
            rigid.velocity = rigid.angularVelocity = Vector3.zero;
            rigid.detectCollisions = true;
        }

        /// <summary>
        /// A throw still in flight when the object is destroyed still gets its ThrowComplete hook.
        /// </summary>
        protected override void OnDestroy() {
            if (throwing)
                ThrowComplete();
            base.OnDestroy();
        }

        /// <summary>
        /// Sends at least one update. Elapsed time is checked after each frame's yield, and the
        /// loop also exits as soon as throwing is cleared.
        /// </summary>
        IEnumerator ThrowUpdateCoroutine(float seconds) {
            float startTime = Time.time;
            while (throwing) {
                UpdateThrow();
                yield return null;
                if ((Time.time - startTime) >= seconds)
                    break; 
            }
            if (throwing)
                OnThrowComplete();
        }
    }
}
