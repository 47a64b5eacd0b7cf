//using CommonTools;
using System;
using UnityEngine;
using WildMath;
//using Utils;
using static Wild.VR;


namespace Wild
{
    
    /// <summary>
    /// Basic teleport with ability to move player around the scene, originates from player's controller, does a parabolic raycast
    /// </summary>
    public class TeleportToolController : ToolController
    {
        #region Variables

        private const int kUIOverlay_Teleport = 0;
        private const int kUIOverlay_Recenter = 1;
        /// <summary>
        /// Icons for the two trackpad actions: the teleport icon is returned by
        /// TeleportToolButtonHandler.Icon, and the recenter icon is handed to the recenter handler
        /// built in Attach.
        /// </summary>
        private static Wild.VRUI.ToolUI2VC.IconInfoPacked kUIIcon_Teleport = new VRUI.ToolUI2VC.IconInfoPacked(1u, 0u);
        private static Wild.VRUI.ToolUI2VC.IconInfoPacked kUIIcon_Recenter = new VRUI.ToolUI2VC.IconInfoPacked(1u, 1u);
        /// <summary>
        /// Tags compared against the hit collider's GameObject tag in CanStand and CanStandSimple;
        /// a match rejects the spot whatever its slope or clearance.
        /// </summary>
        private static string[] unstandableTags = new string[] { "Player" };
        /// <summary>
        /// Holds the tool's state (curveType, state, arcHeight, start/end positions, normals), and
        /// the serializer property exposes this same instance, so whatever the properties below
        /// write ends up in it.
        /// </summary>
        public readonly TeleportToolSerializer data = new TeleportToolSerializer();
        
        public override Port.ISerializer serializer
        {
            get
            {
                return data;
            }
        }
        
        // Settings
        public float rumbleGridSize = .5f;
        /// <summary>
        /// Range for the PARABOLA and straight-ray modes; findTeleportPoint multiplies it by the
        /// tool's lossyScale.x, so a tool scaled by 0.5 reaches 12.5 units with the default.
        /// </summary>
        public float maxCastDistance = 25f;
        public const float maxNormalAngle = 45f;
        /// <summary>
        /// Cosine of maxNormalAngle (cos 45° ≈ 0.7071); HorizontalSurface compares a unit normal's
        /// y against it, so this must be kept in step with maxNormalAngle by hand.
        /// </summary>
        public const float minNormalAngleCos = 0.7071068f;
        /// <summary>
        /// Radius of the clearance sphere in CanStand; the sphere's centre is raised by the same
        /// amount so it sits on the hit point rather than sinking into the surface.
        /// </summary>
        public const float collisionRadius = 0.25f;
        /// <summary>
        /// Limits in degrees measured from straight down (Vector3.Angle with Vector3.down): level
        /// aim is 90°, so the defaults accept aims from 10° off vertical-down to 30° above the
        /// horizon.
        /// </summary>
        public float maxElevation = 120f;
        public float minElevation = 10f;
        /// <summary>
        /// Upper bound of the arcHeight interpolation used only by the straight-ray mode, together
        /// with minArc.
        /// </summary>
        public float maxArc = .20f;

        [Header("References")]
        public Transform start;
        public Transform end;

        [Header("Settings")]
        public VR.TrackPadState.ButtonMode inputMode;
        /// <summary>
        /// Lower bound of the straight-ray arcHeight interpolation; it is the value used when the
        /// destination is at distance zero.
        /// </summary>
        public float minArc; // minimum Height!

        // State
        protected TeleportCurveType curveType
        {
            get
            {
                return (TeleportCurveType)data.curveType;
            }
            set
            {
                data.curveType = (int)value;
            }
        }
        /// <summary>
        /// Stored as an int inside data so it travels with the serialized state; the getter casts
        /// back to the enum.
        /// </summary>
        protected TeleportToolState state
        {
            get
            {
                return (TeleportToolState)data.state;
            }
            set
            {
                data.state = (int)value;
            }
        }
        /// <summary>
        /// Meaning depends on the curve mode: p2.y·t² at the hit for PARABOLA, the curved part of
        /// the offset for PARABOLA2, an interpolated height for the straight ray, and 0 when aim is
        /// out of range; FALLOFF leaves it unchanged.
        /// </summary>
        private float arcHeight
        {
            get
            {
                return data.arcHeight;
            }
            set
            {
                data.arcHeight = value;
            }
        }
        
        /// <summary>
        /// Reset to +infinity when a run starts and whenever an update ends in a state other than
        /// ACTIVE.
        /// </summary>
        private Vector3 checkpoint = Vector3.positiveInfinity;

        /// <summary>
        /// Last hit that checkLandingSpot accepted; it is not cleared when later hits fail.
        /// </summary>
        private RaycastHit lastGoodSpot;

        /// <summary>
        /// Destination space id from GetSpaceTransformType, refreshed every update and passed to
        /// TeleportStandingToWorld.
        /// </summary>
        private string targetId = "";
        /// <summary>
        /// Set by CanNavigate; when non-empty, Teleport presents this viewpoint instead of moving
        /// the player.
        /// </summary>
        private string targetViewpointId;
        /// <summary>
        /// True when a ToolHandController exists on this object or a parent (Unity's object-to-bool
        /// conversion in Attach).
        /// </summary>
        private bool isToolHandSubtool;
        
        /// <summary>
        /// Mask for every teleport raycast; StartTool replaces it with the room's
        /// teleportInteractionMask.
        /// </summary>
        private LayerMask collisionLayerMask = ~0;
        /// <summary>
        /// Mask for the clearance check in CanStand: only the WALL layer in the workshop, otherwise
        /// 0, and with 0 Physics.CheckCapsule finds nothing, so only tag and slope decide.
        /// </summary>
        private LayerMask teleportLayerMask = ~0;

        /// <summary>
        /// True from StartTool until StopTool, CancelTool or DisableTool; UpdateTool and the
        /// held/exit handlers do nothing while it is false.
        /// </summary>
        protected bool running;
        /// <summary>
        /// Together with ScreenUI.mainMenuOverlayed, makes OnInputEvent cancel a running teleport.
        /// </summary>
        protected bool usingKeyboard;
        private TeleportToolButtonHandler teleportButtonHandler;
        /// <summary>
        /// Exposes the handler so the trackpad can bind it; it exists only after Attach.
        /// </summary>
        public VRToolController.IVRToolTrackpadButtonAction TeleportButtonHandler => teleportButtonHandler;

        /// <summary>
        /// Vertical scale of the PARABOLA curve in ComputeArcCoefficients; a larger value gives a
        /// flatter arc.
        /// </summary>
        static ConfigFloat configTeleportArcMaxHeight = Config.RegisterFloat("Config.Teleport.ArcMaxHeight",  3, 0, float.PositiveInfinity,  "The maximum height of the arc");
        /// <summary>
        /// Used by findTeleportPoint when no explicit curve is passed; the int is cast straight to
        /// TeleportCurveType.
        /// </summary>
        static ConfigInt configTeleportCurveType = Config.RegisterInt("Config.Teleport.CurveType", 3, 0, 3, "0=Parabola, 1=Falloff, 2=Legacy, 3=SimpleArc");
        /// <summary>
        /// The two ends of the Lerp that sets SimpleArcParams.a: Down applies at dir.y = -1, Up at
        /// dir.y ≥ cos 15°.
        /// </summary>
        static ConfigFloat configSimpleArcStrengthDown = Config.RegisterFloat("Config.Telport.SimpleArcStrengthDown", 0.2f, 0.0f, 8.0f, "Rate at which the arc curves towards the ground when the controller is pointing down");
        static ConfigFloat configSimpleArcStrengthUp = Config.RegisterFloat("Config.Telport.SimpleArcStrengthMin", 0.01f, 0.0f, 8.0f, "Rate at which the arc curves towards the when the controller is pointing up");

        #endregion
    
        #region Handlers
        /// <summary>
        /// Built in Attach with OnRecenterButtonDown and the recenter icon; it only reacts to
        /// button down.
        /// </summary>
        private VRToolController.SimpleTrackpadButtonDownAction recenterButtonHandler;
        public VRToolController.IVRToolTrackpadButtonAction RecenterButtonHandler => recenterButtonHandler;
        private void OnRecenterButtonDown()
        {
            player.Recenter();
        }
        /// <summary>
        /// StartTool is reached only when the handler is enabled, which follows the room's Teleport
        /// permission through Room_OnToolPermissionsChanged.
        /// </summary>
        private void OnTeleportButtonDown()
        {
            if (teleportButtonHandler.Enabled)
            {
                StartTool(rootCursor);
            }
        }
        /// <summary>
        /// Runs for every held callback; passing Vector3.zero makes UpdateTool aim along the
        /// cursor's forward.
        /// </summary>
        private void OnTeleportButtonHeld()
        {
            if (running)
            {
                UpdateTool(rootCursor, Vector3.zero);
            }
        }
        /// <summary>
        /// Leaving the button area cancels without teleporting, unlike button up.
        /// </summary>
        private void OnTeleportButtonExit()
        {
            if (running)
            {
                CancelTool(cursor);
            }
        }
        /// <summary>
        /// Button up ends the run; StopTool teleports only if the last update left the state ACTIVE
        /// or TO_WORKSHOP.
        /// </summary>
        private void OnTeleportButtonUp()
        {
            StopTool(rootCursor);
        }
        #endregion

        #region Unity Functions
        /// <summary>
        /// Subscribes to the port's "ws_forceworkshop" message; OnDestroy removes the same delegate
        /// so the message list no longer points at this component after it is destroyed.
        /// </summary>
        void Awake()
        {
            port.msg.Add("ws_forceworkshop", ForceExitImmersiveMode);
        }
        void OnDestroy()
        {
            port.msg.Remove("ws_forceworkshop", ForceExitImmersiveMode);
        }
        /// <summary>
        /// Forces TO_WORKSHOP so a StopTool that follows sends "ws_forceteltable"; the next
        /// UpdateTool overwrites it, because findTeleportPoint resets the state first.
        /// </summary>
        private void ForceExitImmersiveMode()
        {
            state = TeleportToolState.TO_WORKSHOP;
        }
        /// <summary>
        /// The button handler must be created before Device_OnRoomChanged runs, because applying
        /// the room permissions writes teleportButtonHandler.Enabled; the direct call applies the
        /// current room without waiting for a change.
        /// </summary>
        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);
            isToolHandSubtool = GetComponentInParent<ToolHandController>();
            teleportButtonHandler = new TeleportToolButtonHandler(this);
            recenterButtonHandler = new VRToolController.SimpleTrackpadButtonDownAction(OnRecenterButtonDown, kUIIcon_Recenter);
            device.OnRoomChanged += Device_OnRoomChanged;
            Device_OnRoomChanged(device.room);
        }
        public override void Detach()
        {
            // Passing null drops the permission subscription on the current room before the base
            // class detaches.
            Device_OnRoomChanged(null);
            base.Detach();
        }

        RoomController deviceRoom;
        /// <summary>
        /// Moves the permission subscription from the old room to the new one and applies the new
        /// room's permissions at once; with null it only unsubscribes and leaves Enabled as it was.
        /// </summary>
        private void Device_OnRoomChanged(RoomController newRoom)
        {
            if (deviceRoom != null)
            {
                deviceRoom.OnToolPermissionChanged -= Room_OnToolPermissionsChanged;
            }
            deviceRoom = newRoom;
            if (newRoom != null)
            {
                newRoom.OnToolPermissionChanged += Room_OnToolPermissionsChanged;
                Room_OnToolPermissionsChanged(newRoom.toolPermissions);
            }
        }
        private void Room_OnToolPermissionsChanged(RoomController.ToolPermissions toolPermissions)
        {
            // Enabled follows the Teleport flag alone; other permission flags do not matter.
            teleportButtonHandler.Enabled = toolPermissions.HasFlag(RoomController.ToolPermissions.Teleport);
        }

        /// <summary>
        /// Stops a run without teleporting: the state goes to OFF and running to false.
        /// </summary>
        protected override void DisableTool()
        {
            state = TeleportToolState.OFF;
            running = false;
        }
        /// <summary>
        /// Returns null without calling the base when data.enabled is false; otherwise the base
        /// result is returned, after a keyboard-driven run is cancelled if the main menu overlays
        /// the screen.
        /// </summary>
        public override ToolController OnInputEvent(InputArgs args)
        {
            // ignore event if disabled
            if (!data.enabled)
                return null;

            // cancel if MMO sets 
            if (ScreenUI.mainMenuOverlayed && usingKeyboard)
            {
                if (running)
                    CancelTool(null);
            }

            // call parent operator
            return base.OnInputEvent(args);
        }


        #endregion

        #region API

        /// <summary>
        /// Does nothing when already running or when the room's teleport interaction mask is zero,
        /// so running stays false and held/up events are ignored. Otherwise it picks the clearance
        /// mask, clears state and checkpoint, and hides the pointer ray until StopTool or
        /// CancelTool shows it again.
        /// </summary>
        protected void StartTool(CursorController cursor)
        {
            // ignore if already running
            if (running)
            {
                return;
            }
            collisionLayerMask = device.room.teleportInteractionMask;
            if (collisionLayerMask == 0)
                return;

            // Determine the teleport layer mask
            if (device.room.inWorkshop)
            {
                teleportLayerMask = 1 << LayerManager.WALL;

            }
            else
            {
                teleportLayerMask = 0;
            }


            state = TeleportToolState.OFF;
            running = true;
            checkpoint = Vector3.positiveInfinity;

            DisablePointerRay();
        }
        /// <summary>
        /// Find the destination of the teleport. The UpdateTool function performs the following states:
        /// INVALID  - the destination is in mid-air or in another invalid location.  Next update could be any state.
        /// EMPTY    - pointer is currently not pointing at a destination.  Next update could be any state.
        /// ACTIVE   - pointer is pointing at a valid destionation, and would produce a teleport if the sync time executes.
        /// </summary>
        /// <param name="cursor"> The CursorController to use</param>
        protected void UpdateTool(CursorController cursor, Vector3 dir, int curve = -1)
        {
            // Does nothing unless StartTool has set running; findTeleportPoint then moves start
            // and end and sets the state.
            if (!running)
                return;

            if (dir == Vector3.zero)
            {
                dir = cursor.transform.forward;
            }

            findTeleportPoint(cursor, dir, curve);

            // update properties for visualization and proxy synchronization 
            // http://forum.unity3d.com/threads/scale-limit-too-small-physx-warning.156802/#post-2325390
            data.start = start.localPosition;
            // endSize takes only the x component of end's scale, which findTeleportPoint sets from
            // targetScaleInSpace.
            data.endPos = end.localPosition;
            data.endSize = end.localScale.x;
        }
        protected void StopTool(CursorController cursor, bool dashTeleport = false)
        {
            // ignore if already stopped
            if (!running)
                return;

            // The pointer ray is restored before teleporting; Teleport reads the state, so the
            // reset to OFF has to come after it.
            EnablePointerRay();

            // perform teleport if destination is valid
            if (state == TeleportToolState.ACTIVE || state == TeleportToolState.TO_WORKSHOP)
                Teleport(cursor, dashTeleport);

            // reset state
            state = TeleportToolState.OFF;
            running = false;
        }
        /// <summary>
        /// Unlike StopTool, it does not check running, and it never teleports.
        /// </summary>
        protected void CancelTool(CursorController cursor)
        {
            EnablePointerRay();
            
            // reset state
            state = TeleportToolState.OFF;
            running = false;
        }

        /// <summary>
        /// Rumbles first in every case. For ACTIVE without dashTeleport, a viewpoint target wins
        /// and returns early; otherwise the player is teleported to end's world position in
        /// targetId. With dashTeleport an ACTIVE state only rumbles.
        /// </summary>
        protected void Teleport(CursorController cursor, bool dashTeleport = false)
        {
            device.Rumble(800);
            if (state == TeleportToolState.ACTIVE)
            {
                if (!dashTeleport)
                {
                    // Do a viewpoint adjustment
                    if (!string.IsNullOrEmpty(targetViewpointId))
                    {
                        device.room.PresentViewpointId(targetViewpointId);
                        return;
                    }

                    // Do a teleport
                    device.room.TeleportStandingToWorld(targetId, end.position);
                }
            }
            else if (state == TeleportToolState.TO_WORKSHOP)
            {
                port.msg.Send("ws_forceteltable");
            }
        }

        /// <summary>
        /// Straight-ray mode. If the first ray misses, a second ray of the same length starts at
        /// the first ray's end with its vertical component mirrored by Reflect about Vector3.down:
        /// for example (0, 0.6, 0.8) continues as (0, -0.6, 0.8). lastStart returns that second
        /// origin even when it also misses, and then the state is left for the caller to set.
        /// </summary>
        protected bool TeleportToolRaycast(Vector3 dir, float maxDistanceToRayCast, out RaycastHit hitInfo, out Vector3 lastStart)
        {
            bool hitResult = false;
            Vector3 currentStart = start.position;
            // raycast from player's hand to find collisions
            if (TeleportRaycast(currentStart, dir, maxDistanceToRayCast, collisionLayerMask, out hitInfo))
            {
                checkLandingSpot(hitInfo);
                hitResult = true;
            }


            // if raycast missed, try again: cast ray starting from end of previous
            // ray and going straight down. This allows us to check content directly below the player to
            // land on or determine if we should abort.
            if (!hitResult)
            {
                currentStart += dir * maxDistanceToRayCast;
                dir = Vector3.Reflect(dir, Vector3.down);
                if (TeleportRaycast(currentStart, dir, maxDistanceToRayCast, collisionLayerMask, out hitInfo))
                {
                    checkLandingSpot(hitInfo);
                    hitResult = true;
                }
            }

            lastStart = currentStart;
            return hitResult;
        }

        /// <summary>
        /// PARABOLA mode: sampled with 10 steps. checkLandingSpot runs even on a miss, where the
        /// returned hit has no collider, so the state becomes INVALID and end lands on the last
        /// sampled point.
        /// </summary>
        protected bool TeleportToolRaycastArc(Vector3 dir, float maxDistanceToRayCast, out RaycastHit hitInfo, out Vector3 outStart)
        {
            Vector3 currentStart = start.position;
            Vector3 p1, p2;
            ComputeArcCoefficients(dir, out p1, out p2);
            float hitT;
            bool hitResult = TeleportRaycastArc(currentStart, p1, new Vector2(p2.x, p2.y), 10, maxDistanceToRayCast, collisionLayerMask, out hitInfo, out hitT);
            checkLandingSpot(hitInfo);
            // p2.y·t² is the vertical drop that the quadratic term adds at the hit; it is zero or
            // negative, because p2.y ≤ 0.
            arcHeight = p2.y * hitT * hitT;

            outStart = currentStart;
            return hitResult;
        }

        /// <summary>
        /// PARABOLA2 mode with 20 samples; as with the parabola, a miss still passes through
        /// checkLandingSpot and ends INVALID.
        /// </summary>
        protected bool TeleportToolRaycastArcSimple(Vector3 dir, out RaycastHit hitInfo, out Vector3 outStart)
        {
            outStart = start.position;
            var arcParams = new SimpleArcParams(start.position, dir);
            bool hitResult = TeleportRaycastArcSimple(arcParams, 20, collisionLayerMask, out hitInfo);
            checkLandingSpot(hitInfo);
            // For a point on the curve, this recovers the a·u² part of its vertical offset (see
            // ReconstructionCoefficient).
            arcHeight = arcParams.ReconstructionCoefficient(hitInfo.point);
            return hitResult;
        }

        /// <summary>
        /// FALLOFF mode with 32 segments and a final vertical probe; unlike the other arc modes it
        /// leaves arcHeight unchanged.
        /// </summary>
        protected bool TeleportToolRaycastArcFalloff(Vector3 dir, float scale, out RaycastHit hitInfo, out Vector3 outStart)
        {
            outStart = start.position;
            bool hitResult = TeleportRaycastArcFalloff(
                new FalloffArcParams(start.position, dir, scale),
                32,
                collisionLayerMask,
                out hitInfo);
            checkLandingSpot(hitInfo);
            return hitResult;
        }

        /// <summary>
        /// An arc whose horizontal travel along T slows under drag while its drop grows
        /// logarithmically. With the default elevation limits the horizontal length cosp stays
        /// above zero, so dividing by it stays finite.
        /// </summary>
        public struct FalloffArcParams
        {
            const float arcVelocity = 0.2f; // Velocity of the arc
            const float arcGravity = 0.05f;
            const float angleExponent = 6.0f;
            const float arcDrag = 0.8f;
            public Vector3 start;
            public Vector3 dir;

            public Vector3 T;
            public float v; // arc velocity adjusted for angle;
            public float cosp; // cos(φ)
            public float max; // Distance to reach (virtual) freefall
            public float scaledArcGravity;

            public FalloffArcParams(Vector3 start, Vector3 dir, float scale)
            {
                this.start = start;
                this.dir = dir;
                // Launch speed grows steeply with upward pitch: dir.y = 0.5 gives 1.5^6 ≈ 11.39,
                // so v ≈ 2.28·scale, while level or downward aim gives 0.2·scale.
                v = scale * arcVelocity * Mathf.Pow(Mathf.Max(0f, dir.y) + 1f, angleExponent);
                cosp = dir.XZ().magnitude;
                // Dividing by the horizontal length makes T's horizontal part unit length, so
                // distances along T measure ground distance.
                T = dir / cosp;
                // Horizontal distance where the drag series would converge, v·cosp/(1 - 0.8) =
                // 5·v·cosp; the drop grows without bound as this distance is approached.
                max = v * cosp / (1.0f - arcDrag);
                // Log(0.8) ≈ -0.223, so this is negative; multiplied by the negative Log terms
                // below it yields a downward offset.
                scaledArcGravity = scale * arcGravity / Mathf.Log(arcDrag);
            }

            /// <summary>
            /// j is distance divided by v·cosp; the result tends to minus infinity as j approaches
            /// 1/(1 - drag) = 5.
            /// </summary>
            float gInv(float j)
            {
                return Mathf.Log(1.0f - (1.0f - arcDrag) * j);
            }

            /// <summary>
            /// Same curve as EvalOffsetAtNormalizedDist but absolute and by distance: with u =
            /// max·n, u/(v·cosp) = n/(1 - drag), so gInv gives Log(1 - n).
            /// </summary>
            public Vector3 EvalAtDist(float u)
            {
                return start + T * u + Vector3.down * scaledArcGravity * gInv(u / (v * cosp));
            }

            /// <summary>
            /// Offset from start at fraction n of max; n must stay below 1, where Log(0) would
            /// diverge.
            /// </summary>
            public Vector3 EvalOffsetAtNormalizedDist(float n)
            {
                return T * (max * n) + Vector3.down * scaledArcGravity * Mathf.Log(1.0f - n);
            }
        }

        // P(u) = start + (u, a u², - 25) - 25 B
        public struct SimpleArcParams
        {
            public Vector3 start;
            public Vector3 dir;
            public float a;
            public Vector3 B;

            /// <summary>
            /// a is always ≤ 0 for the configured ranges, so the curve bends down. Lerp clamps its
            /// factor: dir.y = -1 gives -Down (-0.2 by default), and dir.y ≥ cos 15° ≈ 0.966 gives
            /// -Up (-0.01).
            /// </summary>
            public SimpleArcParams(Vector3 start, Vector3 dir)
            {
                this.start = start;
                this.dir = dir;
                var cosXZ = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
                var cos15 = Mathf.Cos(Mathf.PI / 12.0f); // 15°
                var cosMin = -1.0f;
                this.a = -Mathf.Lerp(configSimpleArcStrengthDown.Value, configSimpleArcStrengthUp.Value, (dir.y - cosMin) / (cos15 - cosMin));
                // Scaling by the horizontal length gives B a unit horizontal part, so B.y is the
                // slope: dir (0, 0.6, 0.8) gives B = (0, 0.75, 1).
                this.B = dir / cosXZ;
            }

            /// <summary>
            /// Because B's horizontal part has length 1, x.XZ().magnitude equals the curve
            /// parameter u, so subtracting u·B.y from the vertical offset leaves a·u² for points on
            /// the curve.
            /// </summary>
            public float ReconstructionCoefficient(Vector3 endPos)
            {
                Vector3 x = endPos - start;
                return x.y - x.XZ().magnitude * B.y;
            }
        }

        /// <summary>
        /// Walks segments between normalized distances (i+1)/maxSegments, capped at 0.99 because n
        /// = 1 would hit Log(0); with 32 segments the last two reach 31/32 ≈ 0.969 and 0.99. If no
        /// segment hits, it casts an unbounded ray straight down from the last point; a total miss
        /// returns a default hit with no collider.
        /// </summary>
        private bool TeleportRaycastArcFalloff(
            FalloffArcParams arcParams,
            int maxSegments,
            LayerMask collisionLayerMask,
            out RaycastHit hitInfo)
        {
            Vector3 lastPos = Vector3.zero;
            Vector3 start = arcParams.start;
            for (int i = 0; i < maxSegments; ++i)
            {
                float n = Mathf.Min(0.99f, ((float)(i + 1)) / (float)maxSegments);
                Vector3 pos = arcParams.EvalOffsetAtNormalizedDist(n);
                Vector3 delta = pos - lastPos;
                
                if (TeleportRaycast(start + lastPos, delta, delta.magnitude, collisionLayerMask, out hitInfo))
                {
                    return true;
                }
                lastPos = pos;
            }
            if (TeleportRaycast(start + lastPos, Vector3.down, float.PositiveInfinity, collisionLayerMask, out hitInfo))
            {
                return true;
            }
            hitInfo = new RaycastHit();
            return false;
        }

        /// <summary>
        /// Starts optimistic (ACTIVE), and the chosen raycast mode, checkLandingSpot or the checks
        /// below lower it. Aim straight down gives 0° &lt; minElevation, so it cancels and
        /// collapses end onto start; aim 45° above level gives 135° &gt; maxElevation, so it yields
        /// TO_WORKSHOP, which StopTool turns into a workshop message.
        /// </summary>
        protected void findTeleportPoint(CursorController cursor, Vector3 dir, int curve = -1)
        {
            state = TeleportToolState.ACTIVE;

            // target start and end at dir
            RaycastHit hitInfo; // store collision info

            Transform spinner = cursor.transform;
            start.position = spinner.position;
            start.rotation = spinner.rotation;

            // AngleChanges
            float angle = Vector3.Angle(Vector3.down, dir);
            if (angle < minElevation || angle > maxElevation)
            {
                state = TeleportToolState.CANCELING;
                end.position = start.position;
                arcHeight = 0;
                if (angle > maxElevation)
                {
                    state = TeleportToolState.TO_WORKSHOP;
                }
                return;
            }


            float scale = base.transform.lossyScale.x;
            float maxDistanceToTeleport = maxCastDistance * scale; // scaled yardstick environment

            // An explicit curve from the caller overrides the config value and is written into
            // data.curveType.
            if (curve >= 0)
            {
                curveType = (TeleportCurveType)curve;
            }
            else
            {
                curveType = (TeleportCurveType)configTeleportCurveType.Value; // experimental
            }

            bool hitResult;
            Vector3 lastStart;
            if (curveType == TeleportCurveType.FALLOFF)
            {
                hitResult = TeleportToolRaycastArcFalloff(dir, scale, out hitInfo, out lastStart);
            }
            else if (curveType == TeleportCurveType.PARABOLA)
            {
                hitResult = TeleportToolRaycastArc(dir, maxDistanceToTeleport, out hitInfo, out lastStart);
            }
            else if (curveType == TeleportCurveType.PARABOLA2)
            {
                hitResult = TeleportToolRaycastArcSimple(dir, out hitInfo, out lastStart);
            }
            else
            {
                // Straight-ray mode. On a miss the state becomes EMPTY and end sits at the far end
                // of the second ray, turned to face this transform; on a hit checkLandingSpot has
                // already set end and the state.
                hitResult = TeleportToolRaycast(dir, maxDistanceToTeleport, out hitInfo, out lastStart);
                        if (!hitResult)
                        {
                            state = TeleportToolState.EMPTY;
                            end.position = lastStart + dir * maxDistanceToTeleport;
                            end.LookAt(transform.position); // point it back at the player if nothing was found straight down
                        }

                        float dist = Vector3.Distance(end.position, start.position);
                        // set the height of the arc (used by proxy to simulate parabola)

                        // here we multiply by the ratio of normaldist to the max dist.
                        // this makes it so we dont go too high in the air for a close dest
                        arcHeight = (((maxArc - minArc) * (dist / maxDistanceToTeleport)) + minArc) * device.player.room.scale;
            }

            // arcEndPos is only refreshed on a real hit; a miss keeps the previous value.
            if (hitResult)
            {
                data.arcEndPos = hitInfo.point;
            }

            // Runs on hits and misses alike; for a miss with no collider the result is WORKSHOP
            // with an empty id and unit scale.
            SpaceCollisionResults resultsinfo = GetSpaceTransformType(player, hitInfo);
            end.localScale = resultsinfo.targetScaleInSpace;
            targetId = resultsinfo.targetId;

            // Look for a standable spot near an invalid hit
            if (hitResult && state == TeleportToolState.INVALID)
            {
                var objectScale = resultsinfo.targetScaleInSpace.x;
                var behindDirection = new Vector3(-dir.x, 0.0f, -dir.z).normalized;
                behindDirection *= objectScale;
                var startCheck1 = hitInfo.point + behindDirection * 0.1f;
                var startCheck2 = hitInfo.point + behindDirection * 0.5f;
                var startCheck3 = hitInfo.point - behindDirection * 0.5f + Vector3.up * 0.5f;
                RaycastHit newInfo;
                bool foundFixedPoint = false;
                // CanStandSimple checks only tag and slope, so a spot found here has no clearance
                // test.
                if (TeleportRaycast(startCheck1, Vector3.down, 0.3f * objectScale, collisionLayerMask, out newInfo) && CanStandSimple(newInfo))
                {
                    foundFixedPoint = true;
                }
                else if (TeleportRaycast(startCheck2, Vector3.down, 2.0f * objectScale, collisionLayerMask, out newInfo) && CanStandSimple(newInfo))
                {
                    foundFixedPoint = true;
                }
                else if (TeleportRaycast(startCheck3, Vector3.down, 0.5f * objectScale, collisionLayerMask, out newInfo) && CanStandSimple(newInfo))
                {
                    foundFixedPoint = true;
                }

                if (foundFixedPoint)
                {
                    state = TeleportToolState.ACTIVE;
                    // The hit normal is replaced with straight up, so the visual marker lies flat
                    // on the recovered spot.
                    data.endNormal = Vector3.up; // Always swap normals to "up"
                    end.position = newInfo.point;
                }
            }

            // Check state
            if (state != TeleportToolState.ACTIVE)
                checkpoint = Vector3.positiveInfinity;
        }


        /// <summary>
        /// A hit on a SpaceObjectVC, or on a collider tagged "Ground", targets the room's space
        /// with its transform scale; anything else targets the workshop with an empty id. The final
        /// check forces unit scale whenever there is no current parent or the target is the current
        /// parent.
        /// </summary>
        public static SpaceCollisionResults GetSpaceTransformType(PlayerController player, RaycastHit collisionInfo)
        {
            // Determine if we hit a space object
            SpaceCollisionResults results  = new SpaceCollisionResults();
            results.spaceObjectVC = GetSpaceObject(collisionInfo);
            results.targetScaleInSpace = Vector3.one; // Do ground first..

            // Do a space space teleport
            if (results.spaceObjectVC != null)
            {
                results.targetId = player.room.spaceId;
                results.transformType = SpaceTransformType.SPACE;
                results.targetScaleInSpace = player.room.space.spaceTransform.localScale;
            }
            else if (collisionInfo.collider != null && collisionInfo.collider.tag == "Ground")
            {
                results.transformType = SpaceTransformType.SPACE;
                results.targetScaleInSpace = player.room.space.spaceTransform.localScale;
                results.targetId = player.room.spaceId;
            }
            else
            {
                results.transformType = SpaceTransformType.WORKSHOP;
                results.targetScaleInSpace = Vector3.one;
                results.targetId = "";
            }

            RoomController.ParentInfo currentParent = player.room.currentParent;
            if (currentParent == null || results.targetId == currentParent.id)
            {
                results.targetScaleInSpace = Vector3.one; // Never scale when teleporting to a nested destination
            }

            return results;
        }

        private bool CanNavigate(RaycastHit hitInfo)
        {
            // Cleared on every call, so a viewpoint id from an earlier hit cannot outlive it; it
            // stays set only when the collider carries IViewpointData with a non-empty Id.
            targetViewpointId = null;
            if (!hitInfo.collider)
                return false;

            var viewpointData = hitInfo.collider.GetComponent<IViewpointData>();
            if (viewpointData != null)
            {
                targetViewpointId = viewpointData.Id;
                return !string.IsNullOrEmpty(targetViewpointId);
            }
            return false;
        }
        
        /// <summary>
        /// Checks the point that was raycast.
        /// Determines if this is a particularly steep slope.  Does not consider whether the player/object will fit in the target area.
        /// if this function returns true, then it is likely a good spot to land, and can trigger an audio cue.
        /// </summary>
        /// <param name="hitInfo">The place that we hit when we raycast</param>
        /// <returns>True if the hit collider has a free surface angle as expected by the tool to be used as a destination</returns>
        protected bool checkLandingSpot(RaycastHit hitInfo)
        {
            data.endNormal = hitInfo.normal;
            end.position = hitInfo.point;
            if (CanNavigate(hitInfo) || CanStand(hitInfo, this.teleportLayerMask))
            {
                state = TeleportToolState.ACTIVE;
                lastGoodSpot = hitInfo; // store last good spot for dash. 
                return true;
            }

            state = TeleportToolState.INVALID;
            return false;
        }

        /// <summary>
        /// Nearest-hit query that includes triggers and uses the Teleport raycast category. Callers
        /// pass unnormalized segment deltas as dir, which works because Unity's Ray normalizes its
        /// direction, with the segment length as maxDistance.
        /// </summary>
        public static bool TeleportRaycast(Vector3 origin, Vector3 dir, float maxDistance, LayerMask collisionLayerMask, out RaycastHit hitInfo)
        {
            var ray = new Ray(origin, dir);
            ColliderData unused;

            return Raycast.RaycastNearest(ray, maxDistance, collisionLayerMask,
                QueryTriggerInteraction.Collide, Wildspace.RaycastMask.Teleport,
                out hitInfo, out unused);
        }

        public static bool HorizontalSurface(Vector3 normal)
        {
            // For a unit normal, y is the cosine of the angle to up: a 30° slope gives 0.866 and
            // passes, while a 50° slope gives 0.643 and fails.
            return normal.y > minNormalAngleCos;
        }

        /// <summary>
        /// Rejects a missing collider, an unstandable tag or a slope steeper than 45°. Otherwise
        /// the spot counts as standable only if no collider in collisionLayers, triggers included,
        /// overlaps the sphere resting on the hit point.
        /// </summary>
        public static bool CanStand(RaycastHit hitInfo, LayerMask collisionLayers)
        {
            // Can't stand if no collider
            if (!hitInfo.collider)
                return false;

            // If tag is on our do not walk list, return false.
            // Then check normals of upward facing surfaces to avoid heavily sloped objects,
            // and check a capsule of collisionRadius to make sure there are no objects nearby.
            try
            {
                foreach (string tag in unstandableTags)
                {
                    if (tag == hitInfo.collider.gameObject.tag)
                        return false;
                }
            }
            catch (Exception e)
            {
                Debug.Log("Debug!!!");
                throw (e);
            }


            Vector3 capsuleStart = hitInfo.point + new Vector3(0.0f, collisionRadius, 0.0f);
            if (HorizontalSurface(hitInfo.normal))
            {
                // Do a capsule check
                return !Physics.CheckCapsule(capsuleStart, capsuleStart, collisionRadius, (int)collisionLayers, QueryTriggerInteraction.Collide);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// More basic version of can stand that doesn't test for capsule intersections
        /// </summary>
        /// <param name="hitInfo"></param>
        /// <returns>True if it thinks that you can stand at the object.</returns>
        public static bool CanStandSimple(RaycastHit hitInfo)
        {
            // Can't stand if no collider
            if (!hitInfo.collider)
                return false;

            try
            {
                foreach (string tag in unstandableTags)
                {
                    if (tag == hitInfo.collider.gameObject.tag)
                        return false;
                }
            }
            catch (Exception e)
            {
                Debug.Log("Debug!!!");
                throw (e);
            }

            return HorizontalSurface(hitInfo.normal);
        }

        public static SpaceObjectVC GetSpaceObject(RaycastHit hitInfo)
        {
            if (hitInfo.collider == null)
            {
                return null;
            }
            else
            {
                // The rigidbody's GameObject is preferred, so a collider on a child of a compound
                // body resolves to the object that holds the body.
                GameObject collisionObject = (hitInfo.rigidbody == null) ? hitInfo.collider.gameObject : hitInfo.rigidbody.gameObject;
                return collisionObject.GetComponent<SpaceObjectVC>();
            }
        }



        #region Curve Shit

        /// <summary>
        /// Output of GetSpaceTransformType; findTeleportPoint uses targetId and targetScaleInSpace.
        /// </summary>
        public struct SpaceCollisionResults
        {
            public SpaceObjectVC spaceObjectVC;
            public SpaceTransformType transformType;
            public string targetId;
            public Vector3 targetScaleInSpace;
        }
        /// <summary>
        /// GetSpaceTransformType assigns only WORKSHOP or SPACE.
        /// </summary>
        public enum SpaceTransformType
        {
            WORKSHOP,
            SPACE,
            OBJECT
        }

        /// <summary>
        /// The arc is y(t) = dir.y·t + p2.y·t². With height 3 and dir.y = 0.6: upAmount 0.6,
        /// forwardAmount 0.8, sum 1.4, so p2.y = -0.25·0.6·1.4/3 = -0.07. Level or downward aim
        /// gives p2 = 0, a straight line.
        /// </summary>
        public static void ComputeArcCoefficients(Vector3 dir, out Vector3 p1, out Vector3 p2)
        {
            float height = configTeleportArcMaxHeight.Value;
            float upAmount = Mathf.Max(dir.y, 0.0f);
            float forwardAmount = Mathf.Sqrt(1.0f - dir.y*dir.y);
            float sum = upAmount + forwardAmount;
            float remainingAmount = height * upAmount / sum; // Remaining amount needed

            // Now calculate p1 & p2 to simple functions of dir
            p1 = dir;
            // y=-0.25 K x (x + cos)/h.  K should be high when facing up, and low when facing forward
            float arcHeight = -0.25f * upAmount * sum / height;
            p2 = new Vector3(0.0f, arcHeight, 0.0f);
        }

        // Evaluates the arc at time t
        public static Vector3 EvaluateArc(Vector3 p0, Vector3 p1, Vector3 p2, float t)
        {
            // Quadratic in t: p0 + p1·t + p2·t².
            return p0 + t * (p1 + p2 * t);
        }

        public static Vector3 EvaluateArcTangent(Vector3 p1, Vector3 p2, float t)
        {
            return p1 + p2 * t;
        }

        /// <summary>
        /// scaleT is the t where horizontal travel reaches maxDistance. If the arc returns to start
        /// height before that, at t = -p1.y/p2.y, the first loop samples only up to there: for
        /// dir.y = 0.6 and p2.y = -0.07 that is ≈ 8.57, giving 10 steps of ≈ 0.857. When p2.y is 0
        /// the condition fails and scaleT is used, avoiding the division.
        /// </summary>
        public static bool TeleportRaycastArc(Vector3 p0, Vector3 p1, Vector2 p2, int maxSteps, float maxDistance, LayerMask collisionLayerMask, out RaycastHit hitInfo, out float hitT)
        {
            // Idea: Find T time that first passes a part where y=0.  From there
            // we have a range [0, T] to sample from.

            // Scan along the arc
            float lastT = 0.0f;
            float totalDistance = 0.0f;
            float scale = WildMath.WildMathExtensions.XZ(p1).magnitude; // p1 is normalized
            float scaleT = maxDistance / scale;
            float endT = (Mathf.Abs(p1.y) < Mathf.Abs(p2.y) * scaleT) ? -p1.y / p2.y : scaleT;
            float stepSize = endT / maxSteps;
            Vector3 lastPos = p0;
            for (int i = 0; i < maxSteps; ++i)
            {
                float t = stepSize * (i + 1);
                Vector3 pos = EvaluateArc(p0, p1, p2, t);
                Vector3 delta = pos - lastPos;
                float dist = delta.magnitude;
                totalDistance += dist;
                if (TeleportRaycast(lastPos, delta, dist, collisionLayerMask, out hitInfo))
                {
                    // Linear interpolation within the segment: a hit 40% along the segment's
                    // length gives lastT + 0.4·stepSize.
                    hitT = lastT + stepSize * (hitInfo.distance / dist);
                    return true;
                }

                lastPos = pos;
                lastT = t;
            }

            // Past endT, sampling continues with doubling steps until the summed segment length
            // reaches maxDistance, so distant drops are covered with few raycasts.
            while (totalDistance < maxDistance)
            {
                float t = lastT + stepSize * 2;
                Vector3 pos = EvaluateArc(p0, p1, p2, t);
                Vector3 delta = pos - lastPos;
                Debug.DrawLine(lastPos, pos, Color.green, 0.0f);
                float dist = delta.magnitude;
                totalDistance += dist;
                if (TeleportRaycast(lastPos, delta, dist, collisionLayerMask, out hitInfo))
                {
                    hitT = lastT + stepSize * (hitInfo.distance / dist);
                    return true;
                }

                lastPos = pos;
                lastT = t;
                stepSize *= 2;
            }

            // A miss returns a synthesized hit at the last sample with an up normal and no
            // collider, so checkLandingSpot marks it INVALID.
            hitInfo = new RaycastHit();
            hitInfo.point = lastPos;
            hitInfo.normal = Vector2.up;
            hitT = lastT;
            return false;
        }

        public static bool TeleportRaycastArcSimple(SimpleArcParams arcParams, int maxSamples, LayerMask collisionLayerMask, out RaycastHit hitInfo)
        {
            float a = arcParams.a;
            float b = arcParams.B.y;
            Vector3 start = arcParams.start;
            var BXZ = new Vector3(arcParams.B.x, 0.0f, arcParams.B.z);

            // x = (-b ± sqrt(b² + 4 * a * -25)) / (2 a)
            float u = (-b - Mathf.Sqrt(b * b + 4 * a * -25)) / (2 * a);

            Vector3 lastPos = start;
            for (int i = 0; i < maxSamples; ++i)
            {
                // Reconstruct curve.
                float tau = ((i+1) * u / maxSamples);
                // Horizontal travel is tau along B's unit horizontal part, and height is a·tau² +
                // b·tau, matching ReconstructionCoefficient.
                Vector3 pos = start + new Vector3(BXZ.x * tau, a * tau * tau + b * tau, BXZ.z * tau);
                Vector3 delta = pos - lastPos;
                Debug.DrawLine(lastPos, pos);
                float dist = delta.magnitude;

                if (TeleportRaycast(lastPos, delta, dist, collisionLayerMask, out hitInfo))
                {
                    return true;
                }
                lastPos = pos;
            }

            // As with the parabola, a miss yields a collider-less hit at the last sample.
            hitInfo = new RaycastHit();
            hitInfo.point = lastPos;
            hitInfo.normal = Vector2.up;
            return false;
        }
        #endregion
        #endregion

        #region Trackpad/Button handling
        /// <summary>
        /// Connects one trackpad button to the tool's private handlers. It keeps the enabled flag
        /// even before binding, so OnBound can apply the flag, and the setter passes later changes
        /// to the bound button.
        /// </summary>
        private class TeleportToolButtonHandler : VRToolController.IVRToolTrackpadButtonAction, VRToolController.ITrackpadButtonHandler
        {
            private TeleportToolController tool;
            private VRToolController.IVRToolTrackpadButton button;
            private bool enabled;
            public VRUI.ToolUI2VC.IconInfoPacked Icon => kUIIcon_Teleport;
            public bool Enabled
            {
                get
                {
                    return enabled;
                }
                set
                {
                    enabled = value;
                    if (button != null)
                    {
                        button.Enabled = enabled;
                    }
                }
            }

            public TeleportToolButtonHandler(TeleportToolController tool)
            {
                this.tool = tool;
            }

            public void OnButtonDown()
            {
                tool.OnTeleportButtonDown();
            }

            public void OnButtonHeld()
            {
                tool.OnTeleportButtonHeld();
            }

            public void OnButtonExit()
            {
                tool.OnTeleportButtonExit();
            }

            public void OnButtonUp()
            {
                tool.OnTeleportButtonUp();
            }

            /// <summary>
            /// Only one button can be bound at a time; a second bind logs an error and keeps the
            /// first.
            /// </summary>
            public void OnBound(VRToolController.IVRToolTrackpadButton button)
            {
                if (this.button != null)
                {
                    Debug.LogError("TeleportToolButtonHandler already bound");
                    return;
                }

                this.button = button;
                button.Enabled = enabled;
            }

            /// <summary>
            /// Only the button currently bound can unbind it; a mismatch logs an error and leaves
            /// the binding unchanged.
            /// </summary>
            public void OnUnbound(VRToolController.IVRToolTrackpadButton button)
            {
                if (this.button != button)
                {
                    Debug.LogError("Button binding mismatch");
                    return;
                }

                this.button = null;
            }

            /// <summary>
            /// No axis handler, so only the button callbacks reach the tool.
            /// </summary>
            public VRToolController.IVRToolTrackpadButtonAxisAction AxisHandler => null;
        }
        #endregion
    }

    
}
