/*
 * Tracks which abilities a VR controller is focusing on, combining trigger-volume contacts that
 * arrive as router messages with two raycasts. Update casts a short touch ray along raycastDir
 * first and only falls back to a long pointer ray when the touch ray finds nothing; on frames
 * between full raycasts it replays the last result instead. Both sources feed AddFocus and
 * RemoveFocus, which keep touchFocus as the one list of focused abilities and fire the enter, stay
 * and exit callbacks and the Down, HeldDown and Up events. Init must run before the first Update,
 * since Update reads device.
 */
namespace Wild
{
    using System.Collections.Generic;
    using UnityEngine;
    using static Wild.Wildspace;

    public class TriggerController : ControllerComponent
    {
        // Fraction of a raycast pointer that should actually be drawn
        public const float kPointerRayDrawFraction = 0.5f;

        /// <summary>
        /// Zero or less turns raycasting off, and Update then clears all ray focus each frame; with
        /// N &gt; 0 a full raycast runs when Time.frameCount % N == 0, so N = 3 raycasts on frames
        /// 0, 3 and 6 and only refreshes on the frames between.
        /// </summary>
        [System.NonSerialized]
        public int raycastFrequency = 0;
        [System.NonSerialized]
        public Vector3 raycastDir;
        /// <summary>
        /// x is the head offset where the touch ray starts and y the tail offset where it ends,
        /// both measured along raycastDir.
        /// </summary>
        [System.NonSerialized]
        public Vector2 raycastRange;

        private RaycastMask toolRaycastMask;

        public DeviceController device { get; private set; }

        /// <summary>
        /// Abilities whose trigger volume the controller is inside, as reported by the enter, stay
        /// and exit messages.
        /// </summary>
        private HashSet<IAbility> triggerTouchFocus;
        /// <summary>
        /// Abilities hit by the last touch ray; null while the touch ray has no focus.
        /// </summary>
        private HashSet<IAbility> rayTouchFocus;

        /// <summary>
        /// Union of trigger focus and ray focus; membership here decides whether AddFocus fires
        /// Enter or Stay and whether RemoveFocus fires anything at all.
        /// </summary>
        private List<IAbility> touchFocus;

        /// <summary>
        /// Surface of the last pointer hit, used to move the cursor between full raycasts; a zero
        /// normal means there is no hit.
        /// </summary>
        private Plane pointerHitPlane;

        /// <summary>
        /// Nesting counter for DisablePointerRay and EnablePointerRay; any non-zero value makes
        /// Update clear all ray focus.
        /// </summary>
        private uint pointerRaySupressed;

        public Vector3 pointerRaycastDir { get { return kPointerRayDir;} }
        /// <summary>
        /// Unity's Ray normalizes its direction, so controller scale does not affect this ray's
        /// direction vector.
        /// </summary>
        public Ray pointerWorldRay
        {
            get { return new Ray(transform.position, transform.TransformDirection(pointerRaycastDir)); }
        }

        #region API
        public RaycastMask ToolRaycastMask
        {
            set { this.toolRaycastMask = value; }
        }

        /// <summary>
        /// Wraps touchFocus rather than copying it, so callers see later changes but cannot edit
        /// the list.
        /// </summary>
        public IList<IAbility> focus
        {
            get { return touchFocus.AsReadOnly(); }
        }

        /// <summary>
        /// With an angle of 0 degrees this evaluates to (0, 0, 1), the local forward axis.
        /// </summary>
        private static readonly Vector3 kPointerRayDir = new Vector3(0, -Mathf.Sin(0 * Mathf.Deg2Rad), Mathf.Cos(0 * Mathf.Deg2Rad));

        // Port addressing
        public string id { get { return player.Id + (int)device.deviceType; } }

        /// <summary>
        /// Subscribes to this controller's trigger enter, stay and exit messages, whose keys end in
        /// id so each device receives only its own; the ability-destroyed key has no suffix.
        /// rayTouchFocus stays null until the touch ray first hits.
        /// </summary>
        public void Init(PlayerController player, DeviceController device) {
            base.Init(player);
            this.device = device;
            touchFocus = new List<IAbility>();
            triggerTouchFocus = new HashSet<IAbility>();
            port.msg.Add<IAbility, Triggerable>("ws_te_" + id,
                new Port.Msg.Router.Handler<IAbility, Triggerable>(OnTriggerEnterOrStay));
            port.msg.Add<IAbility, Triggerable>("ws_ts_" + id,
                new Port.Msg.Router.Handler<IAbility, Triggerable>(OnTriggerEnterOrStay));
            port.msg.Add<IAbility, Triggerable>("ws_tx_" + id,
                new Port.Msg.Router.Handler<IAbility, Triggerable>(OnTriggerExited));
            port.msg.Add<IAbility>("ws_abl_dstr",
                new Port.Msg.Router.Handler<IAbility>(OnAbilityDestroyed));
        }


        /// <summary>
        /// Unsubscribes the same four handlers that Init registered.
        /// </summary>
        protected virtual void OnDestroy() {
            port.msg.Remove<IAbility>("ws_abl_dstr",
                new Port.Msg.Router.Handler<IAbility>(OnAbilityDestroyed));
            port.msg.Remove<IAbility, Triggerable>("ws_te_" + id,
                new Port.Msg.Router.Handler<IAbility, Triggerable>(OnTriggerEnterOrStay));
            port.msg.Remove<IAbility, Triggerable>("ws_ts_" + id,
                new Port.Msg.Router.Handler<IAbility, Triggerable>(OnTriggerEnterOrStay));
            port.msg.Remove<IAbility, Triggerable>("ws_tx_" + id,
                new Port.Msg.Router.Handler<IAbility, Triggerable>(OnTriggerExited));
        }

        private void Update() {
            if(pointerRaySupressed == 0 && raycastFrequency > 0 && device.online && !string.IsNullOrEmpty(device.layerKey)) {
                if(Time.frameCount % raycastFrequency == 0) {
                    UpdateRaycastFocus();
                } else {
                    RefreshRaycastFocus();
                }
            }
            else {
                ClearRaycastFocus();
            }
        }

        /// <summary>
        /// Hook for subclasses; it receives null for both arguments when pointer focus is cleared.
        /// </summary>
        protected virtual void SetRayHitTarget(ColliderData colliderData, RaycastHit? hit) { }

        /// <summary>
        /// Between full raycasts, intersects the current pointer ray with the stored hit plane so
        /// the cursor follows the controller without a physics query; if the ray misses the plane,
        /// the cursor keeps its last position.
        /// </summary>
        protected virtual void RefreshRayHitTarget() {
            if (pointerHitPlane.normal != Vector3.zero) {
                Ray worldRay = pointerWorldRay;
                float hitDist;
                if(pointerHitPlane.Raycast(worldRay, out hitDist)) {
                    Transform roomXform = device.room.transform;
                    device.tool.SetCursorInfo(roomXform.InverseTransformPoint(worldRay.GetPoint(hitDist)),
                                              roomXform.InverseTransformDirection(pointerHitPlane.normal), 1f);
                }
            }
        }

        /// <summary>
        /// Casts an unbounded ray against the room's teleport interaction layers and takes the
        /// first returned hit that has a collider; ColliderData is looked up on the collider, then
        /// on its rigidbody.
        /// </summary>
        private bool UpdatePointerRayFocus() {
            int teleportRaycastMask = (int)device.player.room.teleportInteractionMask;
            float scale = transform.lossyScale.x;
            Vector3 scaledPointerDir = transform.TransformVector(kPointerRayDir);

            int hitCount;
            var hits = Raycast.RaycastAll(new Ray(transform.position, scaledPointerDir),
                                          float.PositiveInfinity, teleportRaycastMask, QueryTriggerInteraction.Ignore, RaycastMask.Touch|RaycastMask.Pointer|toolRaycastMask, out hitCount);

            ColliderData hcd = null;
            RaycastHit? bestHit = null;

            for(int i = 0; i < hitCount; ++i) {
                RaycastHit hit = hits[i];
                if(hit.collider) {
                    hcd = hit.collider.GetComponent<ColliderData>();
                    if(!hcd) {
                        hcd = hit.collider.attachedRigidbody?.GetComponent<ColliderData>();
                    }

                    bestHit = hit;
                    break;
                }
            }

            if(bestHit.HasValue) {
                var rightestHit = bestHit.Value;
                pointerHitPlane = new Plane(rightestHit.normal, rightestHit.point);

                // The world hit distance is divided by the x scale and the drawn ray covers half
                // of it: a hit 4 units away under scale 2 gives 2, so SetRayDist(1).
                float rayHitDist = rightestHit.distance / scale;
                float rayDrawDist = TriggerController.kPointerRayDrawFraction * rayHitDist;
                device.tool.SetRayDist(rayDrawDist);

                var roomXform = device.room.transform;
                device.tool.SetCursorInfo(roomXform.InverseTransformPoint(rightestHit.point),
                                          roomXform.InverseTransformDirection(rightestHit.normal), 1f);

                SetRayHitTarget(hcd, bestHit);
            }
            else {
                ClearPointerRayFocus();
            }

            return bestHit.HasValue;
        }

        /// <summary>
        /// Casts a bounded ray between the head and tail offsets using the device's layer mask, and
        /// keeps the first hit whose collider yields a focus array.
        /// </summary>
        private bool UpdateTouchRayFocus() {
            float headLength = raycastRange.x;
            float tailLength = raycastRange.y;
            Vector3 localDir = raycastDir;
            Vector3 scaledDir = transform.TransformVector(localDir);
            // Both the origin offset and the length include the scale: with range (0.1, 0.3) and
            // scale 1 the ray starts 0.1 along the direction and runs 0.2 forward; if the tail is
            // less than the head, the sign flips and the ray runs backward.
            Vector3 scaledOrigin = transform.position + scaledDir * headLength;

            int unityMask = LayerManager.GetLayerMask(device.layerKey);

            int hitCount;
            var hits = Raycast.RaycastAll(new Ray(scaledOrigin, Mathf.Sign(tailLength - headLength) * scaledDir),
                                          transform.lossyScale.x * Mathf.Abs(tailLength - headLength),
                                          unityMask, QueryTriggerInteraction.Ignore, RaycastMask.Touch, out hitCount);

            IAbility[] rayFocus = null;
            RaycastHit? bestHit = null;

            for(int i = 0; i < hitCount; ++i) {
                RaycastHit hit = hits[i];
                if(hit.collider) {
                    rayFocus = Triggerable.GetFocus(hit.collider);
                    if(rayFocus != null) {
                        bestHit = hit;
                        break;
                    }
                }
            }

            // Called on a miss too, so a null focus removes the previous touch ray focus.
            SetTouchRayFocus(rayFocus, bestHit);
            return bestHit.HasValue;
        }

        /// <summary>
        /// The touch ray takes priority: a touch hit clears the pointer cursor, and the pointer ray
        /// is only cast when nothing is touched.
        /// </summary>
        private void UpdateRaycastFocus() {
            if (UpdateTouchRayFocus()) {
                ClearPointerRayFocus();
            }
            else {
                UpdatePointerRayFocus();
            }
        }

        private void ClearPointerRayFocus() {
            pointerHitPlane = new Plane();
            device.tool.SetRayDist(0f);
            device.tool.ClearCursorInfo();
            SetRayHitTarget(null, null);
        }

        private void RefreshRaycastFocus() {
            RefreshTouchRayFocus();
            RefreshRayHitTarget();
        }

        private void ClearRaycastFocus() {
            ClearPointerRayFocus();
            ClearTouchRayFocus();
        }

        /// <summary>
        /// IEnterable abilities get ray focus even inside the trigger, because for them trigger
        /// contact only calls the bounds callbacks and never AddFocus.
        /// </summary>
        private void AddTouchRayFocusCommon(IAbility ability, RaycastHit? hit) {
            // Do not add focus if the ability is already triggered.
            if (!triggerTouchFocus.Contains(ability) || (ability is IEnterable)) {
                AddFocus(ability, null, hit);
            }
        }

        /// <summary>
        /// A non-enterable ability still in the trigger keeps its focus here, and OnTriggerExited
        /// removes it later.
        /// </summary>
        private void RemoveTouchRayFocusCommon(IAbility ability) {
            // Do not remove ray focus if the focus is currently triggered.
            if (!triggerTouchFocus.Contains(ability) || (ability is IEnterable)) {
                RemoveFocus(ability, null);
            }
        }

        /// <summary>
        /// Sends Enter or Stay for each distinct new ability, then exit only for old ones missing
        /// from the new set, so an ability hit on consecutive raycasts never sees an exit in
        /// between. A null or empty array removes everything and resets rayTouchFocus to null.
        /// </summary>
        private void SetTouchRayFocus(IAbility[] newFocus, RaycastHit? hit) {
            if(newFocus != null && newFocus.Length > 0) {
                // Add to the focus
                HashSet<IAbility> newSet = new HashSet<IAbility>();
                for(int i = 0; i < newFocus.Length; ++i) {
                    IAbility ability = newFocus[i];
                    if(newSet.Add(ability)) {
                        AddTouchRayFocusCommon(ability, hit);
                    }
                }
                
                // Remove from the old focus
                if (rayTouchFocus != null) {
                    foreach (IAbility oldFocus in rayTouchFocus) {
                        if(!newSet.Contains(oldFocus)) {
                            RemoveTouchRayFocusCommon(oldFocus);
                        }
                    }
                }

                // Set the new focus
                rayTouchFocus = newSet;
            }
            else if (rayTouchFocus != null) {
                // Remove all current focus
                foreach(IAbility ability in rayTouchFocus) {
                    RemoveTouchRayFocusCommon(ability);
                }
                rayTouchFocus = null;
            }
        }

        private void RemoveTouchRayFocus(IAbility ability) {
            if(rayTouchFocus != null && rayTouchFocus.Remove(ability)) {
                RemoveTouchRayFocusCommon(ability);
            }
        }

        /// <summary>
        /// Re-adds the last ray focus with no hit info, so those abilities receive Stay and
        /// HeldDown on every frame that skips the raycast.
        /// </summary>
        private void RefreshTouchRayFocus() {
            if(rayTouchFocus != null) {
                foreach(IAbility f in rayTouchFocus) {
                    AddTouchRayFocusCommon(f, null);
                }
            }
        }

        private void ClearTouchRayFocus() {
            SetTouchRayFocus(null, null);
        }

        /// <summary>
        /// Enter and stay share this handler: the first message adds the ability to
        /// triggerTouchFocus and, for IEnterable, fires the bounds callback once; non-enterable
        /// abilities go through AddFocus on every message, giving Down once and HeldDown afterward.
        /// </summary>
        private void OnTriggerEnterOrStay(IAbility f, Triggerable c) {
            var enterableAbility = f as IEnterable;
            if(triggerTouchFocus.Add(f) && enterableAbility != null) {
                enterableAbility.OnTriggerCtrlEnterBounds(this);
            }

            // Prevent duplicate triggering of CtrlEnter/CtrlExit on enterable abilities
            if (enterableAbility == null) {
                AddFocus(f, c);
            }
        }

        /// <summary>
        /// Exits for abilities not in the trigger set are ignored, and a non-enterable ability
        /// still hit by the touch ray keeps its focus until the ray loses it.
        /// </summary>
        private void OnTriggerExited(IAbility f, Triggerable c) {
            if(triggerTouchFocus.Remove(f)) {
                var enterableAbility = f as IEnterable;
                if(enterableAbility != null) {
                    enterableAbility.OnTriggerCtrlExitBounds(this);
                } else if(rayTouchFocus == null || !rayTouchFocus.Contains(f)) {
                    RemoveFocus(f, c);
                }
            }
        }

        /// <summary>
        /// c is null and hitInfo may be set when the call comes from the touch ray.
        /// </summary>
        private void AddFocus(IAbility ab, Triggerable c, RaycastHit? hitInfo = null) {
            if(!touchFocus.Contains(ab)) {
                touchFocus.Add(ab);
                ab.OnTriggerCtrlEnter(this);
                HandleEvent(ab, c, InputEvent.Action.Down, hitInfo);
            } else {
                ab.OnTriggerCtrlStay(this);
                HandleEvent(ab, c, InputEvent.Action.HeldDown, hitInfo);
            }
        }

        /// <summary>
        /// Returning early for unfocused abilities means Exit and Up fire at most once per Enter
        /// and Down.
        /// </summary>
        private void RemoveFocus(IAbility ab, Triggerable c) {
            if(!touchFocus.Contains(ab)) {
                return;
            }

            touchFocus.Remove(ab);
            ab.OnTriggerCtrlExit(this);
            HandleEvent(ab, c, InputEvent.Action.Up);
        }

        /// <summary>
        /// Hook for subclasses; it receives every Down, HeldDown and Up event.
        /// </summary>
        protected virtual void HandleEvent(IAbility f, Triggerable c, InputEvent.Action a, RaycastHit? hitInfo = null) { }

        /// <summary>
        /// Uses the device's layer mask and discards the ColliderData result.
        /// </summary>
        public bool LaserPick(Ray worldRay, float worldDist, RaycastMask raycastMask, out RaycastHit hit) {
            var layerMask = LayerManager.GetLayerMask(device.layerKey);

            ColliderData cd;
            return Wild.Raycast.RaycastNearest(worldRay, worldDist, layerMask,
                                                QueryTriggerInteraction.Ignore, raycastMask, out hit, out cd);
                                               
        }

        public bool LaserPick(Ray worldRay, float worldDist, LayerMask unityMask, RaycastMask raycastMask, out RaycastHit hit, out ColliderData cd) {
            return Wild.Raycast.RaycastNearest(worldRay, worldDist, unityMask, QueryTriggerInteraction.Ignore, raycastMask, out hit, out cd);
        }

        /// <summary>
        /// Only touch ray focus is dropped here; trigger focus is left to the exit messages.
        /// </summary>
        private void OnAbilityDestroyed(IAbility ability) {
            RemoveTouchRayFocus(ability);
        }

        /// <summary>
        /// Only the first of nested calls clears the drawn ray and cursor; while the counter is
        /// non-zero, Update also clears all ray focus.
        /// </summary>
        public void DisablePointerRay() {
            if(pointerRaySupressed++ == 0) {
                device.tool.SetRayDist(0f);
                device.tool.ClearCursorInfo();
            }
        }

        /// <summary>
        /// Each call undoes one DisablePointerRay; an unmatched call logs an error and leaves the
        /// counter at zero instead of wrapping.
        /// </summary>
        public void EnablePointerRay() {
            if(pointerRaySupressed == 0) {
                Debug.LogError("Mismatched Enable/DisablePointerRay calls");
            }
            else {
                pointerRaySupressed--;
            }
        }
        #endregion // API
    }
}
