/*
 * Turns grab settings from views into grid and snap parameters, and provides the base behavior
 * grabbable objects build on. GrabParamsController listens to views for units, grid size index,
 * grid angle index and three flags, and writes the resulting cell size, angle and keep-upright
 * flag into its GridController and the snap and align flags into GrabParamsView. Grabbable runs a
 * cursor-driven lifecycle: enter and exit track hovering, grab down starts a drag or, with a
 * second cursor, a two-handed scale, hold updates the pose on each call, and grab up or cancel
 * ends it. Every pose change goes through UpdateTransform to the abstract SendTransform, in the
 * parent's local space.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    class GrabParamsController : GrabParamsView
    {
        /// <summary>
        /// The three tables share indices: the same grid size index picks the matching step in
        /// either unit system, and index 0 in each gives a cell size or angle of 0.
        /// </summary>
        private static readonly float[] imperialGridSizes = { 0, 0.0254f, 0.1524f, 0.3048f }; // 0", 1", 6", 12" (converted to meters)
        private static readonly float[] metricGridSizes = { 0, 0.1f, 0.5f, 1f }; // 0 cm, 10 cm, 50 cm, 1 m
        private static readonly float[] gridAngles = { 0, 22.5f, 45, 90 }; // 0°, 22.5°, 45°, 90° (degrees)

        /// <summary>
        /// Units and both indices are kept so a change from one view can be recomputed with the
        /// last value of the other.
        /// </summary>
        Port.Units units = Port.Units.Imperial;
        uint gridSizeIndex;
        uint gridAngleIndex;

        IUIntView gridUnitsView;
        IUIntView gridSizeItemView;
        IUIntView gridAngleIndexView;
        IBoolView keepUprightView;
        IBoolView surfaceSnapView;
        IBoolView axisAlignView;

        /// <summary>
        /// Grid is created first because the Refresh calls write into it; the defaults give
        /// imperial units with index 0, so cell size 0, angle 0 and keepUpright false.
        /// </summary>
        public GrabParamsController()
        {
            Grid = new GridController();
            RefreshGridSize(units, gridSizeIndex); // super explicit initialization
            RefreshGridAngle(gridAngleIndex);
            OnKeepUprightChanged(false);
        }

        /// <summary>
        /// Each view setter detaches the handler from the previous view, attaches it to the new one
        /// and pushes the new view's current value at once; assigning null resets that setting as
        /// if 0 or false had been received.
        /// </summary>
        public IUIntView UnitsView
        {
            set
            {
                if(gridUnitsView != null)
                {
                    gridUnitsView.OnChanged -= OnGridSizeUnitsChanged;
                }
                gridUnitsView = value;
                if(value != null)
                {
                    value.OnChanged += OnGridSizeUnitsChanged;
                    OnGridSizeUnitsChanged(value.Value); // force update
                }
                else
                {
                    OnGridSizeUnitsChanged(0);
                }
            }
        }

        public IUIntView GridSizeIndexView
        {
            set
            {
                if(gridSizeItemView != null)
                {
                    gridSizeItemView.OnChanged -= OnGridSizeIndexChanged;
                }
                gridSizeItemView = value;
                if(value != null)
                {
                    value.OnChanged += OnGridSizeIndexChanged;
                    OnGridSizeIndexChanged(value.Value); // force update
                }
                else
                {
                    OnGridSizeIndexChanged(0);
                }
            }
        }

        public IUIntView GridAngleIndexView
        {
            set
            {
                gridAngleIndexView = value;
                if(value != null)
                {
                    value.OnChanged += OnGridAngleIndexChanged;
                    OnGridAngleIndexChanged(value.Value); // force update
                }
                else
                {
                    OnGridAngleIndexChanged(0);
                }
            }
        }

        public IBoolView KeepUprightView
        {
            set
            {
                if(keepUprightView != null)
                {
                    keepUprightView.OnChanged -= OnKeepUprightChanged;
                }
                keepUprightView = value;
                if(value != null)
                {
                    value.OnChanged += OnKeepUprightChanged;
                    OnKeepUprightChanged(value.Value); // force update
                }
                else
                {
                    OnKeepUprightChanged(false);
                }
            }
        }

        public IBoolView SurfaceSnapView
        {
            set
            {
                if(surfaceSnapView != null)
                {
                    surfaceSnapView.OnChanged -= OnSurfaceSnapChanged;
                }
                surfaceSnapView = value;
                if(value != null)
                {
                    value.OnChanged += OnSurfaceSnapChanged;
                    OnSurfaceSnapChanged(value.Value); // force update
                }
                else
                {
                    OnSurfaceSnapChanged(false);
                }
            }
        }

        public IBoolView AxisAlignView
        {
            set
            {
                if(axisAlignView != null)
                {
                    axisAlignView.OnChanged -= OnAxisAlignChanged;
                }
                axisAlignView = value;
                if(value != null)
                {
                    value.OnChanged += OnAxisAlignChanged;
                    OnAxisAlignChanged(value.Value); // force update
                }
                else
                {
                    OnAxisAlignChanged(false);
                }
            }
        }

        private void RefreshGridSize(Port.Units units, uint sizeIndex)
        {
            float[] gridSizes;
            switch(units)
            {
                case Port.Units.Imperial: gridSizes = imperialGridSizes; break;
                case Port.Units.Metric: gridSizes = metricGridSizes; break;
                default: throw new NotImplementedException("Unhandled case: " + units);
            }
            // Out-of-range indices give 0 instead of throwing, e.g. metric index 2 gives 0.5 and
            // index 4 gives 0.
            Grid.gridCellSize = sizeIndex < gridSizes.Length ? gridSizes[sizeIndex] : 0;
        }

        private void OnGridSizeIndexChanged(uint value)
        {
            gridSizeIndex = value;
            RefreshGridSize(units, value);
        }

        private void OnGridSizeUnitsChanged(uint value)
        {
            units = DecodeUnitsValue(value);
            // Example: imperial at index 3 (0.3048) switched to metric keeps index 3 and gives 1.
            RefreshGridSize(units, gridSizeIndex);
        }

        private void RefreshGridAngle(uint angleIndex)
        {
            // Example: index 2 gives 45; index 4 or more gives 0.
            Grid.gridAngle = angleIndex < gridAngles.Length ? gridAngles[angleIndex] : 0;
        }

        private void OnGridAngleIndexChanged(uint value)
        {
            gridAngleIndex = value;
            RefreshGridAngle(value);
        }

        private void OnKeepUprightChanged(bool value)
        {
            Grid.keepUpright = value;
        }

        private void OnSurfaceSnapChanged(bool value)
        {
            SurfaceSnap = value;
        }

        private void OnAxisAlignChanged(bool value)
        {
            AxisAlign = value;
        }

        private static Port.Units DecodeUnitsValue(uint value)
        {
            // Any value other than the numeric value of Imperial decodes as Metric, so values
            // coming from a units view never reach the throw in RefreshGridSize.
            return (value == (uint)Port.Units.Imperial) ? Port.Units.Imperial : Port.Units.Metric;
        }
    }

    /// <summary>
    /// Read-only surface for consumers; only subclasses can change the values.
    /// </summary>
    public class GrabParamsView
    {
        public bool AxisAlign { get; protected set; }
        public bool SurfaceSnap { get; protected set; }
        public GridController Grid { get; protected set; }
    }

    /// <summary>
    /// Base class that should be inherited from (or used) to make a component grabbable by VRTools.
    /// RawGrabbable is a concrete and implemented Grabbable used by the Artist project.
    /// </summary>
    public abstract class Grabbable : Ability, IGrabbable, IAbility
    {
        /// <summary>
        /// With only None and World defined, any mode other than None is World.
        /// </summary>
        public enum AxisConstaintMode
        {
            None,
            World
        }

        /// <summary>
        /// DragEnded passes the cursor that was dragging and whether it had left the object before
        /// the drag ended.
        /// </summary>
        public delegate void DragEndHandler(CursorController cursor, bool lostFocus);

        private static ConfigFloat smoothGrabbingExponent = Config.RegisterFloat("Config.Tools.GrabSmoothing",
                                                                                 7,
                                                                                 0,
                                                                                 float.PositiveInfinity,
                                                                                 "Exponent for smoothing based on trigger value");

        //*******************************************************************
        // Inspector fields
        //*******************************************************************
        [SerializeField] private bool canGrab = true;
        /// <summary>
        /// Also decides whether a second grab during a drag starts a two-handed scale.
        /// </summary>
        [SerializeField] private bool canScale = true;
        [SerializeField] private bool snapOnGrab = false; // Snaps the item to the user's controller
        public bool lockRotation = false;
        public bool lockMovement = false;

        [Tooltip("Disable check that prevents interaction when the player controller's head is a collider attached to the grabbable.")]
        public bool allowHeadInside = false;
        [Tooltip("Coordinate frame of Axis Constraint")]
        public AxisConstaintMode axisConstraintMode = AxisConstaintMode.None;
        [Tooltip("Axis of rotation for the constraint")]
        public Vector3 axisConstraint = Vector3.up;
        [Tooltip("Local direction that is constrained to Axis Constraint")]
        public Vector3 constrainedLocalAxis = Vector3.up;

        /// <summary>
        /// When assigned, drags move this transform instead of the component's own.
        /// </summary>
        [SerializeField]
        protected Transform rootTransform;

        // I am setting this true as a default for now. Game assumes there is a parent object that it will always transform.
        [HideInInspector]
        protected bool constainAxisToWorld = true;

        //*******************************************************************
        // Privates
        //*******************************************************************
        List<CursorController> activeCursors = new List<CursorController>();

        /// <summary>
        /// Cursor-to-object offsets captured in StartDrag and reapplied by UpdateDrag on every
        /// hold.
        /// </summary>
        protected Vector3 diffPos = Vector3.zero;
        protected Quaternion diffRot = Quaternion.identity;

        /// <summary>
        /// Local pose captured at each drag start; used to restore on cancel, to test for a click
        /// and as the reference for axis snapping.
        /// </summary>
        protected Vector3 startPos { get; private set; }
        protected Vector3 startSca { get; private set; }
        protected Quaternion startRot { get; private set; }

        protected Vector3 scaleStartScale = Vector3.zero;
        protected AxisConstraints currentAxis;
        protected GameObject axisGraphic;

        //*******************************************************************
        // Protected variables
        //*******************************************************************
        protected Transform scalingT, scalingFakeObjectT;
        protected float scaleStartLocalDistance;
        /// <summary>
        /// True when the drag cursor left during a drag; DoStopDrag then replays that exit.
        /// </summary>
        private bool lostFocus;
        private float startGrabTime;

        // *********************************************
        // DragEnteded event is needed by Artist (in my opinion it should be a Artist component
        // listening to the grabbable events).
        // *********************************************
        // ArtGrabbable is derived from Grabbable but interaction.Artist.scripts is not being included
        // in BrilaTo.Product.dll, so Grabbable.DragEnded is the apparent solution. 
        // Access modifiers were changed from protected within the base class.

        public event DragEndHandler DragEnded;

        /// <summary>
        /// Is the grabbable currently in a drag state
        /// </summary>
        public bool dragging { get; private set; }

        /// <summary>
        /// Is the grabbable currently in a scale state
        /// </summary>
        public bool scaling { get; private set; }

        /// <summary>
        /// Is the cursor hovering over the grabbable
        /// </summary>
        public bool hovering { get; private set; }

        /// <summary>
        /// Alias of hapticsOnFocus; writing either changes both.
        /// </summary>
        public bool rumbleOnFocus
        {
            get { return hapticsOnFocus; }
            protected set { hapticsOnFocus = value; }
        }

        public bool hapticsOnFocus = true;

        /// <summary>
        /// Is the grabbable currently hovered, dragged or scaled
        /// </summary>
        public bool IsActive
        {
            get { return hovering || dragging || scaling; }
        }

        /// <summary>
        /// A second grab on an object already being dragged counts as ready only when scaling is
        /// allowed; an object being scaled is never ready.
        /// </summary>
        public bool readyToGrab(CursorController cursor)
        {
            return canGrab && IsInteractable(cursor) && !scaling && (canScale || !dragging);
        }

        public virtual string abilityId
        {
            get { return null; }
        }

        public CursorController currentCursor { get; private set; }

        public WorkspaceController currentSpace
        {
            get
            {
                // Any exception along the chain, such as no current cursor or a space of another
                // type, yields null.
                try
                {
                    return (WorkspaceController)currentCursor.tool.device.room.space;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The second cursor during a two-handed scale; cleared when either cursor releases.
        /// </summary>
        public CursorController partnerCursor { get; private set; }

        protected CursorController lastActiveCursor { get; private set; }
        protected RoomController currentRoom { get; private set; }

        protected virtual Transform grabTransform
        {
            //In the general case we just want to move this object
            get { return (rootTransform == null) ? transform : rootTransform; }
        }

        public virtual bool isLocked { get { return false; } }

        // ********************************************
        // IGrabbable
        // ********************************************
        string IGrabbable.tag
        {
            get { return tag; }
        }

        bool IAbility.enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        // ********************************************
        // Unity event functions
        // ********************************************

        protected virtual void Awake()
        {
            dragging = false;
            hovering = false;
        }

        protected virtual void OnDestroy()
        {
            // If a cursor is still attached the drag is ended without cancel so DragEnded
            // listeners hear about it; otherwise only the axis graphic is removed.
            if(currentCursor != null)
            {
                DoStopDrag(false);
            }
            else
            {
                DestroyAxis();
            }
        }

        // ********************************************
        // Grabbable events: receive calls from PlayerHand
        // ********************************************

        public virtual void Setup(CursorController cursor, AxisConstraints axis)
        {
            // A null axis removes any axis graphic. Otherwise the graphic is created once, shown
            // according to the axis constraints flag at creation, and moved to the cursor on each
            // call; with a current cursor the player's AxisAlign setting is first passed to the
            // axis.
            currentAxis = axis;

            if(axis == null)
            {
                DestroyAxis();
            }
            else
            {
                if(currentCursor != null)
                {
                    currentAxis.SetConstraintsOn(currentCursor.player.GrabParams.AxisAlign);
                }

                if(axisGraphic == null)
                {
                    // Set up axis graphic
                    axisGraphic = GameObject.Instantiate(Wildspace.axisPrefab);
                    axisGraphic.SetLayerRecursively(gameObject.layer);

                    axisGraphic.SetActive(axis.constraintsOn);
                }

                axisGraphic.transform.position = cursor.transform.position;
                // With constainAxisToWorld, true by default, the graphic is aligned to world axes
                // rather than to this object.
                axisGraphic.transform.rotation = constainAxisToWorld ? Quaternion.identity : transform.rotation;
            }
        }

        void DestroyAxis()
        {
            if(axisGraphic != null)
            {
                Destroy(axisGraphic);
                axisGraphic = null;
            }
        }

        public virtual bool OnCursorEnter(CursorController cursor)
        {
            // Every entering cursor is recorded, becomes lastActiveCursor and sets the room before
            // any check can reject it. The method returns true only when this call makes the
            // object hovered.
            if(!activeCursors.Contains(cursor))
            {
                activeCursors.Add(cursor);
            }

            lastActiveCursor = cursor;
            currentRoom = lastActiveCursor.player.room;

            // A non-grabbable object still records the cursor as current but never reports hover.
            if(!canGrab)
            {
                currentCursor = cursor;
                return false;
            }

            // The drag cursor coming back clears lostFocus, so the exit recorded during the drag
            // is not replayed when the drag ends.
            if(cursor == currentCursor)
            {
                lostFocus = false;
            }

            // Another cursor can't take over while dragging; a second cursor joins only through
            // OnGrabDown as a scale.
            if(dragging || !IsInteractable(cursor))
            {
                return false;
            }

            currentCursor = cursor;
            lostFocus = false;
            hovering = true;

            return true;
        }

        public virtual bool OnCursorHold(CursorController cursor)
        {
            return true;
        }

        public virtual bool OnCursorExit(CursorController cursor)
        {
            // Returns false while dragging, since the object stays held; the exit of the drag
            // cursor is instead replayed by DoStopDrag through lostFocus.
            if(!activeCursors.Remove(cursor))
            {
                Debug.LogWarning("Unbalanced calls to OnCursorEnter/Exit");
            }

            if(dragging)
            {
                if(cursor == currentCursor)
                {
                    lostFocus = true;
                }

                return false;
            }

            if(cursor == currentCursor)
            {
                // Only the current cursor leaving clears currentCursor, but any cursor leaving
                // clears hovering.
                currentCursor = null;
            }

            lostFocus = false;
            hovering = false;

            return true;
        }

        // Grab so we can drag this item around
        public virtual void OnGrabDown(CursorController cursor)
        {
            if(!canGrab || !IsInteractable(cursor))
            {
                return;
            }

            // If we just grabbed by the button this isn't registered correctly by OnCursorEnter
            if(!hovering)
            {
                OnCursorEnter(cursor);
            }

            // A grab while already dragging becomes a two-handed scale when canScale allows and is
            // ignored otherwise; a first grab records the time for click detection and starts
            // dragging.
            if(dragging && canScale && currentCursor != null)
            {
                partnerCursor = cursor;
                DoStartScale();
            }
            else if(!dragging)
            {
                currentCursor = cursor;
                startGrabTime = Time.time;
                DoStartDrag();
            }
        }

        public virtual bool IsInteractable(CursorController cursor)
        {
            // A null cursor or allowHeadInside skips the check; otherwise the object is
            // interactable only when the cursor's player head has not entered it, and any
            // exception while reading that counts as not interactable.
            if(cursor == null || allowHeadInside)
            {
                return true;
            }

            bool headInside = false;
            try
            {
                if(cursor.player.head.enteredGrabbables.Contains(this))
                {
                    headInside = true;
                }
            }
            catch
            {
                return false;
            }

            return !headInside;
        }

        public virtual void OnGrabHold(CursorController cursor)
        {
            if(canGrab)
            {
                // During a scale only the partner cursor's hold updates it; holds by the first
                // cursor do nothing until the scale ends.
                if(scaling)
                {
                    if(cursor == partnerCursor)
                    {
                        UpdateScale();
                    }
                }
                else if(dragging)
                {
                    UpdateDrag();
                }
            }
        }

        public virtual void OnGrabUp(CursorController cursor)
        {
            // Releasing either cursor ends the scale; the remaining cursor becomes currentCursor
            // and the drag restarts from it, capturing new offsets and a new start pose, so a
            // later cancel returns to the post-scale pose.
            if(scaling)
            {
                DoStopScale();
                if(cursor != partnerCursor)
                {
                    currentCursor = partnerCursor;
                }
                partnerCursor = null;

                // No longer scaling, but still dragging with the other hand
                DoStartDrag();
                return;
            }
            else if(dragging)
            {
                // Only count as a "click" if the hold was more like a swift button press and the object didn't move very much
                if(Time.time - startGrabTime < 0.15f && Vector3.Distance(startPos, grabTransform.localPosition) < 0.001f)
                {
                    // Example: released after 0.1 s with the object moved 0.0005 in local space
                    // counts as a click; 0.2 s or a move of 0.002 does not. startPos is local, so
                    // movement of the parent is not counted.
                    OnSingleClick(cursor);
                }

                DoStopDrag(false);
            }

            DestroyAxis();
        }

        /// <summary>
        /// Gets called when the grabbable is un-grabbed. Some tools fire off a mouse down ungrab, some don't, only
        /// reason for the separation of this method & the OnSingleClick functionality in the artist app. This is still
        /// debatable.
        /// </summary>
        /// <param name="cursor"></param>
        protected virtual void OnSingleClick(CursorController cursor)
        {
        }

        public virtual void CancelGrab()
        {
            // Stopping the scale first and then the drag with cancel restores the pose captured
            // when the current drag started.
            if(scaling)
            {
                DoStopScale();
            }

            if(dragging)
            {
                DoStopDrag(true);
            }
        }

        public virtual void OnLayerJump(string layerKey) {}

        // ********************************************
        // Drag & Scale protected/public interface
        // ********************************************

        private void DoStartDrag()
        {
            dragging = true;
            StartDrag();
        }

        private void DoStopDrag(bool cancel = false)
        {
            // Order matters: DragEnded receives the cursor and lostFocus before they are cleared,
            // and the deferred exit runs after dragging is false, so OnCursorExit takes its normal
            // path and clears hovering.
            dragging = false;
            StopDrag(cancel);
            DragEnded?.Invoke(currentCursor, lostFocus);

            if(lostFocus)
            {
                OnCursorExit(currentCursor);
            }

            lostFocus = false;
            currentCursor = null;
        }

        private void DoStartScale()
        {
            scaling = true;
            StartScale();
        }

        private void DoStopScale()
        {
            scaling = false;
            StopScale();
        }

        protected void CancelDrag()
        {
            if(dragging)
            {
                DoStopDrag(true);
            }
        }

        // ForceStopDrag as distinct from cancel in the sense that cancel should reset the object to its
        // starting position, force merely lets go of the object
        protected void ForceStopDrag()
        {
            if(dragging)
            {
                DoStopDrag(false);
            }
        }

        // ********************************************
        // Drag events: may be overridden
        // ********************************************

        protected virtual void StartDrag()
        {
            // Only applies to non-constrained rotations
            if(snapOnGrab)
            {
                if(!lockMovement)
                    grabTransform.position = currentCursor.transform.position;

                if(!lockRotation)
                    grabTransform.rotation = currentCursor.transform.rotation;
            }

            // Cache current position for cancelling
            startPos = grabTransform.localPosition;
            startRot = grabTransform.localRotation;
            startSca = grabTransform.localScale;

            // Calculate relative transforms to maintain offsets
            Transform ct = currentCursor.transform;
            // With rotation locked only the cursor's position in the object's local frame is kept;
            // the object then follows the cursor without ever turning.
            if(lockRotation)
            {
                diffPos = grabTransform.InverseTransformPoint(ct.position);
            }
            else
            {
                // The cursor's localPosition subtracted here is added back in UpdateDrag, so at
                // the start of a drag the target is the object's current position and the grab
                // offset is kept as the cursor moves; diffRot is built the same way for rotation.
                diffPos = ct.InverseTransformPoint(grabTransform.position) - ct.localPosition;
                diffRot = Quaternion.Inverse(ct.InverseTransformRotation(grabTransform.rotation)) * ct.localRotation;
            }

            if(currentAxis && axisGraphic)
            {
                // Once dragging starts, the axis graphic lines up with the grab transform's
                // parent.
                axisGraphic.transform.rotation = grabTransform.parent.rotation;
            }
        }

        protected virtual void UpdateDrag()
        {
            Transform ct = currentCursor.transform;

            Vector3 newPos;
            Quaternion newRot;

            // The locked path goes straight to the target with no smoothing and keeps the rotation
            // captured at drag start.
            if(lockRotation)
            {
                newPos = (grabTransform.parent.InverseTransformPoint(grabTransform.TransformPoint(grabTransform.InverseTransformPoint(ct.position) - diffPos)));
                newRot = startRot;
            }
            else
            {
                // Calculate the target position/rotation taking into account offsets
                Vector3 targetPos = grabTransform.parent.InverseTransformPoint(ct.TransformPoint(ct.localPosition + diffPos));
                Quaternion targetRot = grabTransform.parent.InverseTransformRotation(ct.TransformRotation(ct.localRotation * Quaternion.Inverse(diffRot)));

                // Overall grab speed is a non-linear function of trigger pressure
                float exp = Mathf.Pow(currentCursor.triggerValue + 1, smoothGrabbingExponent.Value);
                // Each call moves a fraction deltaTime * exp toward the target, and Lerp clamps
                // that at 1. With the default exponent 7, a trigger value of 0 gives exp 1, about
                // 0.017 per call at 60 frames per second, while 1 gives exp 128, about 2.1, which
                // lands on the target at once.
                newPos = Vector3.Lerp(grabTransform.localPosition, targetPos, Time.deltaTime * exp);
                newRot = Quaternion.Lerp(grabTransform.localRotation, targetRot, Time.deltaTime * exp);
            }

            // Note that this doesn't currently constrain in AxisConstraints
            if(axisConstraintMode != AxisConstaintMode.None)
            {
                // Because the enum has only None and World, this block runs in World mode,
                // converting the world axis into the parent's space where newRot lives.
                Vector3 worldAxis = axisConstraint;
                if(axisConstraintMode == AxisConstaintMode.World)
                {
                    worldAxis = Quaternion.Inverse(grabTransform.parent.rotation) * worldAxis;
                }

                // alignRot turns the object's constrained local axis onto the target axis, and the
                // position is rotated by the same amount around the cursor, so the object pivots
                // about the grip instead of its own origin.
                Vector3 curAxis = newRot * constrainedLocalAxis;
                Quaternion alignRot = new Quaternion();
                alignRot.SetFromToRotation(curAxis, worldAxis);
                newRot = alignRot * newRot;

                Vector3 cursorPos = grabTransform.parent.InverseTransformPoint(ct.position);
                newPos = alignRot * (newPos - cursorPos) + cursorPos;
            }

            // When axis constraints are on, the rotation computed above is undone by swinging the
            // position around the cursor back to startRot, then Snap adjusts the position against
            // startPos and the rotation is pinned at startRot.
            if(currentAxis != null)
            {
                if(currentAxis.constraintsOn)
                {
                    // Fake position change so that the rotation constraint is possible
                    newPos = GetPositionFromSnappedRotation(newPos, newRot, startRot);

                    currentAxis.Snap(startPos,
                                     constainAxisToWorld ? Quaternion.identity : startRot,
                                     ref newPos);
                    newRot = startRot;
                }

                if(axisGraphic != null)
                {
                    // The axis graphic is shown only while constraints are on.
                    axisGraphic.SetActive(currentAxis.constraintsOn);
                }
            }

            UpdateTransform(newPos, newRot);
        }

        // Procedure for applying the curently active angle constraints
        protected Vector3 GetPositionFromSnappedRotation(Vector3 newPos, Quaternion newRot, Quaternion snappedRot)
        {
            // Find the delta rotation caused by snapping
            Quaternion deltaRot = snappedRot * Quaternion.Inverse(newRot);

            // Find the position of the cursor, essentially the point that we're rotating around
            Vector3 piv = grabTransform.parent.InverseTransformPoint(currentCursor.transform.position);

            // Pivoting about the cursor position in parent space keeps the grip point fixed while
            // the rotation difference is removed.
            return newPos.RotatePointAroundPivot(piv, deltaRot);
        }

        protected virtual void StopDrag(bool wasCancelled)
        {
            // A cancelled drag restores the local pose and scale captured in StartDrag.
            if(wasCancelled)
            {
                UpdateTransform(startPos, startRot, startSca);
            }
        }

        // ********************************************
        // Scaling events: may be overridden
        // ********************************************

        protected virtual void StartScale()
        {
            // The pivot sits midway between the two cursors, faces the partner cursor with the
            // averaged up direction of both, and starts with the object's local scale.
            scalingT = new GameObject("ScalingT").transform;
            scalingT.position = (currentCursor.transform.position + partnerCursor.transform.position) / 2;
            scalingT.LookAt(partnerCursor.transform.position, (currentCursor.transform.up + partnerCursor.transform.up) / 2);
            scalingT.localScale = grabTransform.localScale;

            // Set up a fake object so that we can calculate what it's transform should be
            scalingFakeObjectT = new GameObject("FakeScaleObject").transform;
            scalingFakeObjectT.position = grabTransform.position;
            scalingFakeObjectT.rotation = grabTransform.rotation;
            scalingFakeObjectT.localScale = grabTransform.localScale;

            // Parenting with the world pose kept makes the fake object follow whatever the pivot
            // does later, so moving, turning or scaling the pivot in UpdateScale yields the pose
            // the real object should take.
            scalingFakeObjectT.SetParent(scalingT, true);

            // Both this start distance and the live distance in UpdateScale are multiplied by the
            // first cursor's device scale before they are divided.
            scaleStartLocalDistance = Vector3.Distance(currentCursor.transform.position, partnerCursor.transform.position) * currentCursor.tool.device.scale;
            scaleStartScale = scalingT.localScale;
        }

        protected virtual void UpdateScale()
        {
            // Update fake object locally
            scalingT.transform.position = (currentCursor.transform.position + partnerCursor.transform.position) / 2;
            scalingT.transform.LookAt(partnerCursor.transform.position, (currentCursor.transform.up + partnerCursor.transform.up) / 2);

            // Example: cursors starting 0.2 apart and now 0.4 apart with an unchanged device scale
            // give twice scaleStartScale; at 0.1 apart they give half.
            Vector3 ls = Vector3.Distance(currentCursor.transform.position, partnerCursor.transform.position) * currentCursor.tool.device.scale / scaleStartLocalDistance * scaleStartScale;
            // Each axis is made positive and kept at least 0.005, so bringing the cursors together
            // can't collapse or flip the object; a computed 0.001 becomes 0.005.
            ls.x = Mathf.Max(0.005f, Mathf.Abs(ls.x));
            ls.y = Mathf.Max(0.005f, Mathf.Abs(ls.y));
            ls.z = Mathf.Max(0.005f, Mathf.Abs(ls.z));
            scalingT.transform.localScale = ls;

            // Read from the fake object to update the object's local transform
            Quaternion newRot = grabTransform.parent.InverseTransformRotation(scalingFakeObjectT.rotation);
            // The fake object's world pose is read back into the parent's space, the same space
            // SendTransform receives.
            Vector3 newPos = grabTransform.parent.InverseTransformPoint(scalingFakeObjectT.position);

            // Note that this doesn't currently constrain in AxisConstraints
            if(axisConstraintMode != AxisConstaintMode.None)
            {
                Vector3 worldAxis = axisConstraint;
                if(axisConstraintMode == AxisConstaintMode.World)
                {
                    worldAxis = Quaternion.Inverse(grabTransform.parent.rotation) * worldAxis;
                }

                Vector3 curAxis = newRot * constrainedLocalAxis;
                Quaternion alignRot = new Quaternion();
                alignRot.SetFromToRotation(curAxis, worldAxis);
                newRot = alignRot * newRot;

                // Here the constraint pivots about the midpoint between the cursors rather than
                // about a single cursor.
                Vector3 cursorPos = grabTransform.parent.InverseTransformPoint(scalingT.transform.position);
                newPos = alignRot * (newPos - cursorPos) + cursorPos;
            }

            UpdateTransform(newPos, newRot, ls);
        }

        protected virtual void StopScale()
        {
            // Destroying the pivot also destroys the fake object parented under it.
            Destroy(scalingT.gameObject);
        }

        // ********************************************
        // Transform changes: may be overridden
        // ********************************************

        protected virtual void UpdateTransform(Vector3 newPos, Quaternion newRot)
        {
            UpdateTransform(newPos, newRot, grabTransform.localScale);
        }

        protected virtual void UpdateTransform(Vector3 newPos, Quaternion newRot, Vector3 newScale)
        {
            // lockMovement drops the whole update, rotation and scale included, and also the
            // restore done by a cancelled drag.
            if(lockMovement)
            {
                return;
            }

            SendTransform(newPos, newRot, newScale);
        }

        /// <summary>
        /// Abstract function for concrete Grabbable classes.
        /// This is where the actual transformation would happen.
        /// </summary>
        /// <param name="newLocalPos"></param>
        /// <param name="newLocalRot"></param>
        /// <param name="newLocalScale"></param>
        protected abstract void SendTransform(Vector3 newLocalPos, Quaternion newLocalRot, Vector3 newLocalScale);
    }
}
