/*
 * Decides when a tracked VR device has passed through a portal and leaves the actual move to the
 * subclass's Jump. The enter, stay and exit callbacks keep a set of the devices that are inside.
 * On two-sided portals they also keep each trigger's last position in portal-local space, and a
 * change in the sign of local z inside the collider's x/y rectangle counts as a crossing. Nothing
 * jumps until Init sets head. After an entrance jump, the partner is told to expect the same
 * trigger, and a head jump through a two-sided portal swaps the roles of both portals.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Wild {
    public abstract class PortalJumpable : Ability {
        [Header("References")]
        public BoxCollider col;
        public Grabbable grabbable;
        public ColliderAbilities abilities;
        [Tooltip("Override abilities on entrance portals")]
        public Ability[] entranceAbilities;
        [Tooltip("Overide abilities on exit portals")]
        public Ability[] exitAbilities;

        [Header("Status")]
        [SerializeField]
        protected bool isEntrance;
        [SerializeField]
        public bool pendingSwitch { get; protected set; }
        /// <summary>
        /// Length, in Update frames, of the grace window that Respawn gives an entrance portal.
        /// </summary>
        private const int spawnTimerFrames = 4;
        protected int spawnTimer;
        /// <summary>
        /// -1 or +1 for the side of the plane the head entered on (Mathf.Sign gives +1 at z = 0),
        /// and 0 while no head is inside.
        /// </summary>
        public int headSide { get; protected set; }
        protected bool twoSided;
        protected Transform head;
        protected PortalJumpable partner;

        /// <summary>
        /// Keyed by device, so a second trigger of a device that is already inside is ignored until
        /// that device exits.
        /// </summary>
        protected HashSet<DeviceController> triggerDevices = new HashSet<DeviceController>();
        /// <summary>
        /// Last portal-local position of each trigger, compared with the next one in
        /// OnTriggerCtrlStay to spot a crossing.
        /// </summary>
        protected Dictionary<TriggerController, Vector3> triggerPositions = new Dictionary<TriggerController, Vector3>();

        /// <summary>
        /// Must run before any jump, because every jump path needs head to be non-null; it picks
        /// the ability list for the current role and restarts the spawn timer.
        /// </summary>
        protected void Init(bool isEntrance, bool twoSided, Transform head, PortalJumpable partner) {
            this.isEntrance = isEntrance;
            this.twoSided = twoSided;
            this.head = head;
            this.partner = partner;

            headSide = 0;
            if (abilities) {
                abilities.abilities = isEntrance ? entranceAbilities : exitAbilities;
            }

            Respawn();
        }

        public virtual void Reset() {
            head = null;
            pendingSwitch = false;
        }

        public override void OnTriggerCtrlEnter(TriggerController trigger) {
            // A duplicate enter of a device that is already tracked stops here.
            if (!triggerDevices.Add(trigger.device)) {
                return;
            }

            // expectedTriggers will contain entries on trigger entrance
            if (expectedTriggers.ContainsKey(trigger.id)) {
                // Removing the id tells the pending ExpectEntranceNextFrame coroutine that this
                // collider reported the trigger itself, so that coroutine will not force a second
                // jump.
                expectedTriggers.Remove(trigger.id);
            }

            if (twoSided) {      // exit portal
                Vector3 pos = gameObject.transform.InverseTransformPoint(trigger.transform.position);
                triggerPositions[trigger] = pos;
                if (trigger.device.deviceType == VR.DeviceType.Head) {
                    headSide = Mathf.RoundToInt(Mathf.Sign(pos.z));
                }
            } else if (isEntrance && head != null) {      // entrance portal
                TryJump(trigger);
            }
        }

        public override void OnTriggerCtrlStay(TriggerController trigger) {
            if (!twoSided || head == null || !triggerDevices.Contains(trigger.device)) {
                return;
            }

            Vector3 headPos = gameObject.transform.InverseTransformPoint(head.position);
            // A trigger whose position was dropped after a jump stays untracked until its device
            // exits and enters again, because the enter handler ignores devices still in the set.
            if (!triggerPositions.TryGetValue(trigger, out Vector3 oldPos)) {
                return;
            }

            Vector3 pos = gameObject.transform.InverseTransformPoint(trigger.transform.position);
            triggerPositions[trigger] = pos;

            // During the spawn grace window, a non-head device jumps as soon as it is on the
            // opposite side of the plane from the head, with no crossing or rectangle test.
            if (trigger.device.deviceType != VR.DeviceType.Head && spawnTimer > 0) {
                if (Mathf.Sign(headPos.z) != Mathf.Sign(pos.z)) {
                    // Can jump even if the point of intersection is outside
                    // the portal plane, for quick convenient jumping
                    TryJump(trigger);
                }
                return;
            }

            if (Mathf.Sign(pos.z) == Mathf.Sign(oldPos.z)) {
                return;
            }

            Vector3 diff = pos - oldPos;
            bool valid;
            if (trigger.device.deviceType == VR.DeviceType.Head) {
                valid = true;
                // Head can jump all the time, since the code overrides eye triggers
                // and insert a head trigger with the same device
            } else {
                // Example on an entrance (dir 1) with the head at z = -0.3: a hand moving from z =
                // -0.1 to 0.1 has a diff.z sign of 1, unlike side*dir = -1, so the move is valid,
                // while the reverse move is rejected. On an exit, the accepted direction flips.
                float dir = isEntrance ? 1f : (-1f);
                // Check which side the ray was on
                float side = Mathf.Sign(headPos.z);
                valid = Mathf.Sign(diff.z) != side * dir;
            }

            if (!valid) {
                return;
            }

            // Check for jump through plane
            Vector3 hit;
            // Intersects the segment with the z = 0 plane: for example, old (0,0,-0.1) and new
            // (0.2,0,0.1) give hit (0.1,0,0). A diff.z near zero falls back to the midpoint
            // instead of dividing by it.
            if (Mathf.Abs(diff.z) > 0.0001) {
                hit = oldPos - diff * oldPos.z / diff.z;
            } else {
                hit = oldPos + diff * 0.5f;
            }

            // Doubling the offset and comparing it with size checks that the hit lies within half
            // the collider's size of its center on both x and y.
            bool hitPortal =
                2f * Mathf.Abs(hit.x - col.center.x) < col.size.x &&
                2f * Mathf.Abs(hit.y - col.center.y) < col.size.y;
            if (!hitPortal) {
                return;
            }

            TryJump(trigger);
        }

        public override void OnTriggerCtrlExit(TriggerController trigger) {
            if (!triggerDevices.Remove(trigger.device)) {
                return;    // restore (un-grabbing remove twice)
            }
            if (twoSided) {      // exit portal
                if (trigger.device.deviceType == VR.DeviceType.Head) {
                    headSide = 0;
                    pendingSwitch = false;
                }

                if (!triggerPositions.Remove(trigger)) {
                    return;    // restore (un-grabbing remove twice)
                }
            }
            // On a non-entrance portal that has a head, any non-head device that leaves the
            // collider is passed to TryJump.
            if (!isEntrance && head != null && trigger.device.deviceType != VR.DeviceType.Head) {
                TryJump(trigger);
            }
        }

        public virtual void SwapEntrance() {
            Debug.Log("Swap " + (isEntrance ? "entrance" : "exit") + " "
                + gameObject.transform.parent.gameObject.name
                + " to " + (isEntrance ? "exit" : "entrance"));
            isEntrance = !isEntrance;
        }

        /// <summary>
        /// Head is null before Init and after Reset; in that state the collider and the spawn timer
        /// are left untouched.
        /// </summary>
        private void Update() {
            if (head == null) {
                return;
            }

            Vector3 headPos = gameObject.transform.InverseTransformPoint(head.position);

            if (twoSided) {      // exit portal
                // True while the head is inside the collider's box on all three axes.
                pendingSwitch =
                    2f * Mathf.Abs(headPos.z - col.center.z) < col.size.z &&
                    2f * Mathf.Abs(headPos.x - col.center.x) < col.size.x &&
                    2f * Mathf.Abs(headPos.y - col.center.y) < col.size.y;

                if (!col.enabled) {
                    col.enabled = true;
                }
            } else {              // entrance portal
                // One-sided portals keep the collider on only while the head is at local z >= 0,
                // so trigger callbacks arrive only then.
                bool inBack = headPos.z >= 0;
                if (col.enabled != inBack) {
                    col.enabled = inBack;
                }
            }

            if (spawnTimer > 0) {
                spawnTimer--;     // frame delay
            }
        }

        private void OnDisable() {
            col.enabled = false;
        }

        /// <summary>
        /// Skips a trigger that is the cursor dragging this portal's or its partner's grabbable, so
        /// moving a portal does not send the hand that holds it through.
        /// </summary>
        protected void TryJump(TriggerController trigger) {
            if (!gameObject.activeInHierarchy || trigger == null
                || CursorGrabbing(grabbable, trigger) || CursorGrabbing(partner != null ? partner.grabbable : null, trigger)) {
                return;
            }

            bool jumped = Jump(trigger);
            if (jumped) {
                if (isEntrance) {
                    // The partner watches for the same trigger, so it can jump it even if its own
                    // collider never reports the entry.
                    partner.ExpectEntrance(trigger);
                }
                if (twoSided) {
                    triggerPositions.Remove(trigger);
                    if (trigger.device.deviceType == VR.DeviceType.Head) {
                        SwapEntrance();
                        partner.SwapEntrance();
                    }
                }
            }
        }

        /// <summary>
        /// Performs the move and returns whether it happened; partner notification and role swaps
        /// run only on true.
        /// </summary>
        protected abstract bool Jump(TriggerController trigger);

        // Used to ignore jumping that happened because of grabbing.
        struct ExpectedTrigger {
            public TriggerController trigger;
        }
        Dictionary<string, ExpectedTrigger> expectedTriggers = new Dictionary<string, ExpectedTrigger>();

        void ExpectEntrance(TriggerController trigger) {
            // Runs on the trigger's own MonoBehaviour, so it ends if that object is disabled or
            // destroyed.
            trigger.StartCoroutine(ExpectEntranceNextFrame(trigger));
        }

        IEnumerator ExpectEntranceNextFrame(TriggerController trigger) {
            ExpectedTrigger expectedTrigger = new ExpectedTrigger {
                trigger = trigger,
            };

            if (!expectedTriggers.ContainsKey(trigger.id)) {
                expectedTriggers.Add(trigger.id, expectedTrigger);
            } else {
                Debug.LogWarning("Same trigger hittin portal twice?");
            }

            // Wait until grabbing command execute
            yield return null;
            yield return null;

            if (expectedTriggers.ContainsKey(trigger.id)) {
                // If expectedTriggers still has trigger after one frame,
                // portal collider must have been entered from jumping.
                TryJump(trigger);
                expectedTriggers.Remove(trigger.id);
            }
        }

        protected bool CursorGrabbing(Grabbable g, TriggerController trigger) {
            // True only while g is being dragged by this exact trigger.
            return g != null && g.currentCursor == trigger && g.dragging;
        }

        public void Respawn() {
            spawnTimer = isEntrance ? spawnTimerFrames : 0;
        }
    }
}
