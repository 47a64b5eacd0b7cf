/*
 * Abstract touch switch that turns a cursor's position into a PUSH depth, a SWING angle or a SLIDE
 * offset on graphicsHolder. Crossing the threshold fires CallToAction and OnPress once per press,
 * and OnRelease fires after the cursor is gone. Only the owner's instance runs Update, and other
 * people's copies get a kinematic rigidbody. While touched, Update follows the cursor on front
 * contact or rechecks the approach direction. Without a cursor and with nothing focusing it, a
 * PUSH or SWING switch eases back to zero.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System;
using static Port.Msg.Router;
using Port;
using Transform = UnityEngine.Transform;

namespace Wild
{
    public abstract class Switchable : Buttonable
    {
        /// <summary>
        /// When true, a switch that has fired stops following the cursor until it is released.
        /// </summary>
        public bool resetOnActive = true;
        /// <summary>
        /// After this many seconds the reset easing reaches zero.
        /// </summary>
        public float snapSpeedInSeconds = 0.25f;
        /// <summary>
        /// 0 means the reset timer has not started; touching sets it back to 0.
        /// </summary>
        float resetStartTime;

        //Props
        [Header("-SWING")]
        public float maxAngle = 90;
        /// <summary>
        /// A SWING switch is active above 45 degrees, up to 90.
        /// </summary>
        public float angleThreshold = 45;

        [Header("-PUSH / SLIDE")]
        public float maxDepth = 0.2f;
        /// <summary>
        /// A PUSH switch is active when its depth is below -0.1, more than halfway to the 0.2
        /// maximum.
        /// </summary>
        public float depthThreshold = 0.1f;

        [Header("-SLIDE")]
        public float maxSlideAmount = 1.0f;

        //vars
        private bool frontActivated;
        /// <summary>
        /// Latch that lets CallToAction and OnPress fire only once per press.
        /// </summary>
        private bool wasActivated;
        private SwitchVC.SwitchType type;
        protected string personId;
        protected Rigidbody rigid;

        [Header("Switchable")]
        public Transform graphicsHolder;

        public bool invertDirection = false;

        /// <summary>
        /// Multiplier of 1 or -1 that flips the sign of local coordinates in GetAngle.
        /// </summary>
        private int invertMod
        {
            get { return invertDirection ? -1 : 1; }
        }

        protected bool isMine { get; private set; }
        /// <summary>
        /// Frames left during which new touches are refused.
        /// </summary>
        private int enabledCountdown = 0;

        public Action<Switchable, float> OnValueUpdate;
        public Action<Switchable> OnPress;
        public Action<Switchable> OnRelease;

        public float switchValue
        {
            get
            {
                if (graphicsHolder == null)
                {
                    return 0;
                }
                // Read back from the transform, so a SWING value comes from localEulerAngles.x in
                // 0..360, where a slight backward tilt reads about 359.
                switch (type)
                {
                    case SwitchVC.SwitchType.PUSH:
                        return graphicsHolder.localPosition.z;
                    case SwitchVC.SwitchType.SWING:
                        return graphicsHolder.localEulerAngles.x;
                    case SwitchVC.SwitchType.SLIDE:
                        return graphicsHolder.localPosition.x;
                    default:
                        Debug.LogError("Unknown Switch Type");
                        return 0;
                }
            }
            set
            {
                switch (type)
                {
                    case SwitchVC.SwitchType.PUSH:
                        Vector3 lpos = graphicsHolder.localPosition;
                        lpos.z = value;

                        graphicsHolder.localPosition = lpos;
                        break;
                    case SwitchVC.SwitchType.SWING:
                        // The y and z rotations are zeroed.
                        graphicsHolder.localEulerAngles = new Vector3(value, 0);
                        break;
                    case SwitchVC.SwitchType.SLIDE:
                        Vector3 lpos2 = graphicsHolder.localPosition;
                        lpos2.x = value;

                        graphicsHolder.localPosition = lpos2;
                        break;
                    default:
                        Debug.LogError("Unknown Switch Type");
                        break;
                }
            }
        }

        public bool isActive
        {
            get
            {
                // Without a cursor a switch is never active.
                if (currentCursor != null)
                {
                    switch (type)
                    {
                        case SwitchVC.SwitchType.PUSH:
                            return switchValue < -depthThreshold;
                        case SwitchVC.SwitchType.SWING:
                            return switchValue > angleThreshold && switchValue <= maxAngle;
                        case SwitchVC.SwitchType.SLIDE:
                            // A SLIDE switch counts as active whenever it is touched.
                            return currentCursor != null;
                        default:
                            Debug.LogError("Unknown Switch Type");
                            break;
                    }
                }
                return false;
            }
        }

        protected void CheckSelection()
        {
            // Fires on the change to active only; wasActivated stays set until the release branch
            // in Update clears it.
            if (!wasActivated && isActive)
            {
                wasActivated = true;
                CallToAction();
                if (OnPress != null)
                {
                    OnPress(this);
                }
            }
        }

        private void CollideWith(Vector3 collisionPoint, Vector3 force)
        {
            float value = 0;
            switch (type)
            {
                case SwitchVC.SwitchType.PUSH:
                    value = GetDepth(collisionPoint);
                    break;
                case SwitchVC.SwitchType.SWING:
                    value = GetAngle(collisionPoint);
                    break;
                case SwitchVC.SwitchType.SLIDE:
                    value = GetSlide(collisionPoint);
                    break;
                default:
                    Debug.LogError("Unknown Switch Type");
                    break;
            }
            // Applies the value, then passes the same value to listeners.
            switchValue = value;
            if (OnValueUpdate != null)
            {
                OnValueUpdate(this, value);
            }
        }

        private bool resetToZero
        {
            // A SLIDE switch keeps its position when released; the other types return to 0.
            get { return type != SwitchVC.SwitchType.SLIDE; }
        }

        private float GetAngle(Vector3 collisionPoint)
        {
            Vector3 localPoint = transform.InverseTransformPoint(collisionPoint);
            // Hits below and behind the surface map to 0..1; the local point (0,-0.5,-0.5) gives
            // atan2(0.5,0.5) = 45 degrees, which equals angleThreshold and so is not yet active.
            float z = Mathf.Clamp(-localPoint.z * invertMod, 0, 1);
            float y = Mathf.Clamp(-localPoint.y * invertMod, 0, 1);

            return Mathf.Atan2(z, y) * Mathf.Rad2Deg;
        }
        private float GetDepth(Vector3 collisionPoint)
        {
            // Range is -maxDepth..0; a hit at local z -0.3 with maxDepth 0.2 gives -0.2.
            return Mathf.Clamp(transform.InverseTransformPoint(collisionPoint).z, -maxDepth, 0);
        }
        private float GetSlide(Vector3 collisionPoint)
        {
            // Clamped to 0..maxSlideAmount along local x.
            return Mathf.Clamp(transform.InverseTransformPoint(collisionPoint).x, 0, maxSlideAmount);
        }



        public void Init(string personId, SwitchVC.SwitchType type)
        {
            eventType = ButtonEventType.OnTouch;
            this.personId = personId;
            bool mine = port.GetMyPerson().Id == personId;
            isMine = mine;
            // Init(type) reads isMine to decide on a kinematic rigidbody and then sets it to true,
            // so the real ownership is set before the call and restored after it.
            Init(type);

            isMine = mine;
        }


        public void Init(SwitchVC.SwitchType type)
        {
            this.type = type;
            rigid = gameObject.GetComponent<Rigidbody>();
            if (rigid != null && !isMine)
            {
                // Switches owned by others do not simulate physics locally.
                rigid.isKinematic = true;
            }

            if (graphicsHolder == null)
            {
                // Defaults to this transform so switchValue always has a target.
                graphicsHolder = transform;
            }

            resetStartTime = Time.time;
            isMine = true;
        }

        private void OnEnable()
        {
            // Newly enabled switches refuse touches for two frames.
            enabledCountdown = 2; // Give user 2 frames to toggle off before selecting
        }

        private void OnDisable()
        {
            // Only the rotation is cleared; PUSH and SLIDE positions are kept.
            graphicsHolder.localEulerAngles = Vector3.zero;
        }

        protected virtual void Update()
        {
            if (!isMine)
            {
                return;
            }

            if (enabledCountdown > 0)
            {
                --enabledCountdown;
            }

            // Once a switch has fired with resetOnActive set, it stops following the cursor.
            if (currentCursor != null && (!wasActivated || !resetOnActive))
            {
                // Clearing the timer here makes the next reset start timing afresh.
                resetStartTime = 0;
                // With front contact the switch follows the cursor; otherwise the direction is
                // re-evaluated each frame until contact counts as front.
                if (frontActivated)
                {
                    CollideWith(currentCursor.transform.position, currentCursor.tool.device.velocity);
                }
                else
                {
                    CheckCollisionDirection(currentCursor.transform.position, currentCursor.tool.device.velocity);
                }
                CheckSelection();
            }
            else if (resetToZero && switchValue != 0 && focus.Count == 0)
            {
                if (resetStartTime == 0)
                {
                    resetStartTime = Time.time;
                }
                ResetTransform();
            }
            else if (currentCursor == null)
            {
                // OnRelease fires once per press, when the cursor is gone and no reset easing is
                // in progress.
                if (wasActivated)
                {
                    if (OnRelease != null)
                    {
                        OnRelease(this);
                    }
                    wasActivated = false;
                }
            }
            else
            {
                CheckSelection();
            }
        }

        public override bool OnCursorEnter(CursorController cursor)
        {
            if (enabledCountdown > 0)
            {
                // Return false so cursor will hit next switch, or nothing
                return false;
            }

            currentCursor = cursor;
            CheckCollisionDirection(cursor.transform.position, cursor.tool.device.velocity);

            return true;
        }

        private void CheckCollisionDirection(Vector3 worldPos, Vector3 worldDir)
        {
            Vector3 ldir = transform.InverseTransformVector(worldDir);
            // Front contact needs movement into the switch (local z velocity below -0.01), plus
            // either speed (below -0.05) or a cursor angle within 5 degrees of the current value;
            // at -0.03 only a matching angle counts.
            frontActivated = ldir.z < -0.01f && (ldir.z < -0.05f || Mathf.Abs(GetAngle(worldPos) - switchValue) < 5f);
            if (invertDirection)
            {
                frontActivated = !frontActivated;
            }
        }

        private void ResetTransform()
        {
            // t is 0 at the start and 1 after snapSpeedInSeconds; Lerp clamps t, so the value
            // reaches exactly 0 by then, and at 0.125 s with 0.25 it moves halfway from the
            // current value each frame.
            float t = (Time.time - resetStartTime) / snapSpeedInSeconds;
            switchValue = Mathf.Lerp(switchValue, 0, t);
        }
    }
}
