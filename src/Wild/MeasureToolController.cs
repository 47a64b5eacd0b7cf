/*
 * Drives a hand-held measuring tool. Each frame, Update casts a ray from rayFrame and stores the
 * hit, in space-local coordinates, in the MeasureToolSerializer that the view renders. While a
 * measurement is live, it also rewrites a distance content object through port. Trigger input goes
 * through delegates that SetState swaps, so the same button starts, picks and finishes
 * measurements depending on state and mode. Freeform measures from press to release, while the
 * other modes fix the start on release and finish on the next press. Mode and unit changes from
 * the measure UI cancel or refresh the live content, and Attach and Detach add and remove the
 * callbacks.
 */
using UnityEngine;

namespace Wild
{
    sealed internal class MeasureToolController : ToolHeadController
    {
        // A small offset (in meters) applied in face-to-face mode to prevent z-fighting (the distance we start our second ray from our
        // first hit point)
        const float FaceToFaceWorldOffset = 0.000000953674316f;

        //
        // Members

        // serializer - All of the *render* data needed for the tool
        override public Port.ISerializer serializer => data;
        /// <summary>
        /// Written by Update and the state setters and read by the view side. Bit 0x1 of
        /// packedFlags is the ray and bit 0x2 is the cursor, set through raycastVisible and
        /// cursorVisible.
        /// </summary>
        MeasureToolSerializer data = new MeasureToolSerializer();

        /// <summary>
        /// Replaced by a fresh, initialized instance in Attach. Its measureType and units events
        /// feed the settings object below.
        /// </summary>
        MeasureController measureController = new MeasureController();

        /// <summary>
        /// Created in Attach. Every read of the current mode and units goes through it.
        /// </summary>
        MeasureSettingsController settings;

        MeasureTriggerAction measureTriggerAction;

        UIPanelToolController uiPanel;
        UIViewController uiView;

        // The Transform from which raycasts are fired, source data of raycastVis
        [SerializeField]
        private Transform rayFrame = null;

        // Configurations
        static ConfigFloat configMaxRayLength = Config.RegisterFloat(
            "Config.MeasureTool.MaxRayLength", 0.25f, 0f, float.PositiveInfinity,
            "Maximum length of ray visual");

        static ConfigFloat configCursorSize = Config.RegisterFloat(
            "Config.MeasureTool.CursorSize", 0.03f, 0f, float.PositiveInfinity,
            "Size of ray cursor in meters");

        static ConfigFloat configDisplayScale = Config.RegisterFloat(
            "Config.MeasureTool.DisplayScale", 0.02f, 0f, float.PositiveInfinity,
            "Display scale of measure objects realative to user, which are assumed to have unit diameter");

        static ConfigFloat configFreeformOffset = Config.RegisterFloat(
            "Config.MeasureTool.FreeformOffset", 1f, 0f, float.PositiveInfinity,
            "Measure offset ( in units of display scale ) when freeform measuring along a flat surface");

        /// <summary>
        /// Shown as the tooltip of whichever trigger button the MeasureTriggerAction is bound to.
        /// </summary>
        static Wild.Location.LocalizedString triggerTooltip = new Wild.Location.LocalizedString("MeasureTriggerTip");

        /// <summary>
        /// Holds the chosen mode and units and reacts to changes. A new mode discards any live
        /// measurement, because the end point rules differ between modes. A new unit is pushed to
        /// the live content.
        /// </summary>
        class MeasureSettingsController
        {
	        readonly MeasureToolController tool;

            internal MeasureSettingsController(MeasureToolController tool)
            {
                this.tool = tool;
            }

            internal Wildspace.MeasureMode mode { get; private set; }

            internal void SetMeasureMode(Wildspace.MeasureMode mode)
            {
                this.mode = mode;
                tool.CancelActiveMeasurement();
            }

            internal Wildspace.MeasureUnits units { get; private set; }

            internal void SetMeasureUnits(Wildspace.MeasureUnits units)
            {
                this.units = units;
                tool.RefreshUnits();
            }
        }

        //
        // UI settings control

        void MeasureTypeOnChanged(Wildspace.MeasureMode mode)
        {
            settings.SetMeasureMode(mode);
        }

        void UnitsOnChanged(Wildspace.MeasureUnits units)
        {
            settings.SetMeasureUnits(units);
        }

        // Potentially null transform for space
        private Transform spaceT	{
            get {
                var space = device?.room?.space;
                if(space.id != port.spaceid) return null;
                return space.spaceTransform;
            }
        }

        // Set state of tool to reflect current mode and start new measurement
        void PrepareForMeasurement()
        {
            ClearPending();

            if(settings.mode == Wildspace.MeasureMode.Freeform) {
                measureFinishUp = FinishMeasurement;
                measureFinishDown = null;
                StartMeasurement();
            } else {
                measureFinishUp = null;
                measureFinishDown = FinishMeasurement;
                SetState(ToolState.Picking);
            }
        }

        //
        // Start and End controllers

        private Vector3 distanceStart;
        /// <summary>
        /// Paired with distanceStart, the start point and normal are kept in space-local
        /// coordinates, the frame the distance content lives in. NormalToFace uses normalStart as
        /// its measuring axis.
        /// </summary>
        private Vector3 normalStart;

        // The last hit point and normal from a raycast
        private Vector3 hitPoint;
        private Vector3 hitNormal;

        // The world space start position and normal
        private Vector3 startWorldPos;
        /// <summary>
        /// startWorldPos and startWorldNormal stay in world space because the FaceToFace and
        /// NormalToFace raycasts are cast in world space.
        /// </summary>
        private Vector3 startWorldNormal;

        private Ray worldRay => new Ray(rayFrame.position, rayFrame.forward);

        private string uiEventPath;

        /// <summary>
        /// Id of the content created by StartMeasurement. Every DistanceUpdate for the live
        /// measurement targets it.
        /// </summary>
        private string distanceContentId;

        /// <summary>
        /// Set by CalcUpdate. FinishMeasurement uses it to choose between committing and
        /// cancelling, and UpdateReadout formats it.
        /// </summary>
        private float currentLength;
        private string readoutString;

        /// <summary>
        /// If the live distance content is deleted elsewhere, the tool drops the id and readout and
        /// returns to Idle, so no later update targets a missing object.
        /// </summary>
        void OnContentDeleted(string id)
        {
            if(id == distanceContentId) {
                distanceContentId = null;
                ClearReadout();
                SetState(ToolState.Idle);
            }
        }

        /// <summary>
        /// Leaving the space deletes any live content, since its parent is the space being left.
        /// </summary>
        private void OnLeaveSpace(Port.Content space)
        {
            CancelActiveMeasurement();
            ClearPending();
        }

        /// <summary>
        /// Only a live measurement has content whose unit can change here; finished measurements
        /// keep the unit they were created with.
        /// </summary>
        void RefreshUnits()
        {
            if(state == ToolState.Measuring) {
                var update                  = new Port.DistanceUpdate(distanceContentId);
                update.displayUnit          = settings.units.ToString().ToLower();
                port.UpdateContent(update);
            }
        }

        // Tear down state and unregister callbacks from routers
        public override void Detach()
        {
            // Undoes Attach: the trigger action, the message callbacks, the measure UI events and
            // the registered interface are all removed.
            rootTool.RemoveAction<float>(InputKey.TRIGGER_AXIS, measureTriggerAction);
            raycastEnabled = false;
            CancelActiveMeasurement();
            ClearPending();
            port.msg.Remove<Port.Content>("_leavespace", OnLeaveSpace);
            port.msg.Remove<string>("_cntdel", OnContentDeleted);

            // Sending null clears the settings panel that Attach handed to the partner.
            SendPartnerMessage("ws_Attach_ToolSettings", null);

            rootTool.uiMode = false;

            measureController.measureType.OnChanged -= MeasureTypeOnChanged;
            measureController.units.OnChanged -= UnitsOnChanged;
            
            Jalvofen.Singleton<WildspaceController>.Instance.UnregisterInterface("ME");

            // The panel is unbound and dropped, so the next Attach builds a new panel and view.
            if(uiPanel != null) {
                uiPanel.Unbind();
                uiPanel = null;
            }

            base.Detach();
        }

        // Reset pending measure state
        void ClearPending()
        {if(! string.IsNullOrEmpty(distanceContentId)) {
                distanceContentId = null;
            };
            readoutString = null;
        }

        // Cancel full measurement (if measuring)
        void CancelActiveMeasurement()
        {
            // Only Measuring owns created content. The content is deleted on the port before the
            // id is cleared. Callers include mode changes, leaving the space, Detach, zero-length
            // finishes and a release while the UI has focus.
            if(state == ToolState.Measuring) {
                port.DeleteContent(distanceContentId);
                ClearPending();
                SetState(ToolState.Idle);
            }
        }

        // Start a measurement using currentHit as start point
        void StartMeasurement()
        {
            // Takes its start from the values stored by the most recent Update raycast: hitPoint
            // and hitNormal for world space, cursorPos and cursorDir for space-local.
            ClearPending();

            // Save worldspace quantities
            startWorldPos    = hitPoint;
            startWorldNormal = hitNormal;

            // Save spaceTransform quantities
            distanceStart = data.cursorPos;
            normalStart   = data.cursorDir;
            currentLength = 0;

            // Create tentative DistanceContent

            var  newCnt                 = new Port.DistanceUpdate();
            // The content is created as a child of the port's space, placed at the start point and
            // facing the start normal. Its length stays -1 until the first CalcUpdate writes a
            // real one.
            newCnt.parentid             = port.spaceid;

            newCnt.position             = PortSdk.PortVec(distanceStart);
            newCnt.rotation             = PortSdk.PortVec(Quaternion.LookRotation(normalStart));
            newCnt.scale                = PortSdk.PortVec(Vector3.one);

            newCnt.displayUnit          = settings.units.ToString().ToLower();
            newCnt.displayScale         = CalcDisplayScale();

            newCnt.length               = -1f;

            // The returned id is what later updates, Unlock and delete calls use for this
            // measurement.
            distanceContentId = port.CreateContent(newCnt, "[zclz]").id;

            // Render and update
            SetState(ToolState.Measuring);
        }

        /// <summary>
        /// Runs as the Picking release action. A release while the ray hits nothing returns to Idle
        /// without creating content.
        /// </summary>
        void StartMeasurementIfValidPoint()
        {
            // Do not start a measurement on a click onto infinity
            if(! cursorVisible) {
	            SetState(ToolState.Idle);
                return;
            }
            StartMeasurement();
        }

        // Gets the current measure end position, returning false if we have none, and suppressRefLines true if we have a
        // settings that might otherwise want reference lines
        private bool GetEndPosition(out Vector3 endPos, out bool suppressRefLines)
        {
            suppressRefLines = false;
            switch(settings.mode) {
                // Freeform ends at the cursor and is valid only while the ray hits something.
                case Wildspace.MeasureMode.Freeform:
                    endPos = data.cursorPos;
                    return cursorVisible;
                case Wildspace.MeasureMode.FaceToFace:
                    if(cursorVisible) {
                        // Casts from the start point along its own normal, nudged off the surface
                        // by FaceToFaceWorldOffset. The first surface hit becomes the end; on a
                        // miss the cursor is used instead.
                        if(rootCursor.LaserPick(new Ray(startWorldPos + startWorldNormal * FaceToFaceWorldOffset, startWorldNormal), float.PositiveInfinity, Wildspace.RaycastMask.Measure, out var hit)) {
                            endPos = spaceT.InverseTransformPoint(hit.point);
                        } else {
                            endPos = data.cursorPos;
                        }
                        // Returns true even when the cast missed, because the cursor fallback is
                        // still a usable end.
                        return true;
                    }
                break;
                case Wildspace.MeasureMode.NormalToFace:
                    if(cursorVisible) {
                        // Projects the start-to-cursor vector onto the start normal. For example,
                        // normal (0,1,0) and edge (3,4,0) give len 4 and end start+(0,4,0). A zero
                        // projection uses the plain cursor distance along the normal and drops the
                        // reference lines.
                        var edgeVec = data.cursorPos - distanceStart;
                        var len = Vector3.Dot(edgeVec, normalStart);
                        if(! DistanceContentView.NonZeroLength(len)) {
                            len = edgeVec.magnitude;
                            suppressRefLines = true;
                        }
                        endPos = distanceStart + normalStart * len;
                        return true;
                    }
                break;
            }
            // With no end, endPos collapses onto the start and the caller skips all geometry.
            endPos = distanceStart;
            return false;
        }

        /// <summary>
        /// Converts the configured scale into space units. For example, 0.02 with room scale 1 and
        /// space scale 2 gives 0.01.
        /// </summary>
        float CalcDisplayScale() => configDisplayScale.Value * player.room.transform.lossyScale.x / spaceT.transform.lossyScale.x;
        /// <summary>
        /// Update calls this each frame while Measuring. The freeform branch keeps the start
        /// following the cursor whenever the state is not Measuring.
        /// </summary>
        void UpdateMeasurement()
        {
            // Update tracking info in freeform mode
            if(settings.mode == Wildspace.MeasureMode.Freeform && state != ToolState.Measuring) {
                startWorldPos    = hitPoint;
                startWorldNormal = hitNormal;
                // Save spaceTransform quantities
                distanceStart = data.cursorPos;
                normalStart   = data.cursorDir;
            }

            // Update content and DisplayDistance

            var update = CalcUpdate();
            port.UpdateContent(update);
        }

        /// <summary>
        /// Always sets unit and scale, and sets geometry only when GetEndPosition finds an end. The
        /// content's local x-axis is turned onto the start-to-end direction and centred at the
        /// midpoint, so the refs below are expressed in that rotated frame.
        /// </summary>
        Port.DistanceUpdate CalcUpdate ()
        {
            float displayScale = CalcDisplayScale();

            var update                  = new Port.DistanceUpdate(distanceContentId);
            update.displayUnit          = settings.units.ToString().ToLower();
            update.displayScale         = displayScale;

            if(GetEndPosition(out var endPos, out var suppressRefLines)) {
                var dir         = endPos - distanceStart;
                // A zero-length direction falls back to the start normal, so FromToRotation gets a
                // nonzero vector.
                if(dir.sqrMagnitude == 0f) {
                    dir = normalStart;
                }
                var rotation    = Quaternion.FromToRotation(Vector3.right, dir);

                var pos         = Vector3.zero;

                switch(settings.mode) {

                    case Wildspace.MeasureMode.Freeform: {
                        // An end on the positive side of the start normal draws the line straight
                        // between the points with zero refs. Otherwise the line is lifted off the
                        // surface by displayScale times FreeformOffset (0.02 * 1 = 0.02 with
                        // defaults), and both refs point back down by that lift.
                        if(DistanceContentView.NonZeroPositiveLength(Vector3.Dot(endPos - distanceStart, startWorldNormal))) {
                            update.startRef = PortSdk.PortVec(Vector3.zero);
                            update.endRef   = PortSdk.PortVec(Vector3.zero);
                        } else {
                            pos = displayScale * configFreeformOffset.Value * startWorldNormal;
                            var invPos = Quaternion.Inverse(rotation) * (-pos);
                            update.startRef = PortSdk.PortVec(invPos);
                            update.endRef   = PortSdk.PortVec(invPos);
                        }
                    } break;

                    case Wildspace.MeasureMode.NormalToFace: {
                        // Get end refs but only if necesary
                        // Note: if this condition is removed, each frame will swap side without it, since dir, and thus rotation,
                        // changes what it thinks is the "end"
                        if(! suppressRefLines) {
                            // Raycast to object to get end references
                            var endWorld = spaceT.TransformPoint(endPos);
                            // A short cast from just behind the end along the start normal. A hit
                            // means the end already lies on a surface, so no reference line is
                            // drawn.
                            suppressRefLines =  rootCursor.LaserPick(
                                new Ray(endWorld - startWorldNormal * 64 * FaceToFaceWorldOffset, startWorldNormal),
                                0.00012207031f,
                                Wildspace.RaycastMask.Measure,
                                out var endHit
                            );
                        }

                        if(! suppressRefLines) {
                            // Otherwise endRef runs from the projected end to the cursor, rotated
                            // into the content frame, so the view can link the end back to the
                            // picked point.
                            var worldEndVert = data.cursorPos - endPos;
                            update.endRef = PortSdk.PortVec(Quaternion.Inverse(rotation) * worldEndVert);
                        } else {
                            update.endRef = PortSdk.PortVec(Vector3.zero);
                        }

                    } break;
                }

                // Midpoint of the two ends, plus the freeform lift, which is zero in every other
                // mode.
                update.position = PortSdk.PortVec(0.5f * (distanceStart + endPos) + pos);
                update.rotation = PortSdk.PortVec(rotation);

                // Space-local distance. FinishMeasurement tests it and UpdateReadout formats it.
                currentLength   = Vector3.Distance(endPos, distanceStart);
                update.length   = currentLength;
            }
            return update;
        }

        /// <summary>
        /// Commits only a positive length. It sends the final update, unlocks the content, and
        /// sends an undo/redo create action before returning to Idle. A zero length deletes the
        /// content through CancelActiveMeasurement.
        /// </summary>
        void FinishMeasurement()
        {
            var update = CalcUpdate();

            if (DistanceContentView.NonZeroPositiveLength(currentLength)) {
                port.UpdateContent(update);
                port.Unlock(update.id);
                Wildspace.Events.SendUndoRedoAction(port.msg, new ContentCreateAction(update.id, update, null, false));
                SetState(ToolState.Idle);
            }
            else {
                CancelActiveMeasurement();
            }
        }

        //
        // Tool state management

        enum ToolState { Idle, Measuring, Preparing, Picking }

        /// <summary>
        /// OnInputEvent runs these handlers on trigger down and up, and SetState reassigns them on
        /// each change. The finish pair holds the mode-specific slot chosen by
        /// PrepareForMeasurement.
        /// </summary>
        System.Action triggerDownAction;
        System.Action triggerUpAction;
        System.Action measureFinishDown;
        System.Action measureFinishUp;

        /// <summary>
        /// Set when this tool consumed the press, so that the matching held and up events are
        /// consumed too.
        /// </summary>
        bool capturedTriggerDown;
        bool raycastEnabled;

        private bool RaycastEnabled {set {
            raycastEnabled = value;
            raycastVisible = raycastActive;
        } }

        /// <summary>
        /// The ray runs only while the state enables it and the UI panel is not focused.
        /// </summary>
        bool raycastActive => raycastEnabled && ! uiPanel.focused;

        ToolState state;

        public bool raycastVisible {
            // Only bit 0x1 changes. For example, packedFlags 0x2 with true becomes 0x3, and 0x3
            // with false becomes 0x2.
            get => (data.packedFlags & 0x1) != 0;
            set => data.packedFlags = (data.packedFlags & ~0x1) | (value ? 0x1 : 0x0);
        }

        public bool cursorVisible {
            get => (data.packedFlags & 0x2) != 0;
            set => data.packedFlags = (data.packedFlags & ~0x2) | (value ? 0x2 : 0x0);
        }

        /// <summary>
        /// Idle shows the pointer ray, turns off the measuring ray and arms PrepareForMeasurement
        /// on press. Picking and Measuring hide the pointer and run the measuring ray instead.
        /// </summary>
        void SetState(ToolState state)
        {
            switch(state) {
                case ToolState.Idle: {
                    EnablePointerRay();
                    raycastEnabled  = false;
                    triggerDownAction = PrepareForMeasurement;
                    triggerUpAction = null;
                } break;
                case ToolState.Picking: {
                    DisablePointerRay();
                    raycastEnabled  = true;
                    triggerDownAction = null;
                    triggerUpAction = StartMeasurementIfValidPoint;
                } break;
                case ToolState.Measuring: {
                    DisablePointerRay();
                    raycastEnabled = true;
                    triggerDownAction = measureFinishDown;
                    triggerUpAction = measureFinishUp;
                } break;
            }
            this.state = state;
        }

        ///
        // Overrides

        private class MeasureTriggerAction : ButtonAction<float>
        {
            /// <summary>
            /// Remembers the bound button and labels it with the trigger tooltip. Unbinding clears
            /// it only when it is that same button.
            /// </summary>
            IButton<float> button;

            public override int Priority => 0;

            public override void OnBound(IButton<float> button)
            {
                this.button = button;
                button.Tooltip = triggerTooltip;
            }

            public override void OnUnbound(IButton<float> button)
            {
                if(this.button == button) {
                    this.button = null;
                }
            }
        }

        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);
            
	        measureTriggerAction = new MeasureTriggerAction();
            rootTool.AddAction<float>(InputKey.TRIGGER_AXIS, measureTriggerAction);
            rootTool.grab.IgnoreSpaceObjects();

            // settings exists before the measure events are hooked up, because their handlers call
            // into it.
            settings = new MeasureSettingsController(this);

            this.measureController = new MeasureController();
            this.measureController.Init(cursor.player);
            Jalvofen.Singleton<WildspaceController>.Instance.RegisterInterface("ME", measureController);
            measureController.measureType.OnChanged += MeasureTypeOnChanged;
            measureController.units.OnChanged += UnitsOnChanged;

            // The panel and view are built once and kept until Detach drops them. Contents is
            // reassigned on each attach.
            if(uiPanel == null) {
                uiPanel = new UIPanelToolController(cursor.player, "gts_showmeasure");
                uiView = new UIViewController();
                uiView.uiViewId = "MTS";
                uiPanel.Contents = uiView;
            }
            uiPanel.Contents = uiView;

            SendPartnerMessage("ws_Attach_ToolSettings", uiPanel);

            port.msg.Add<Port.Content>("_leavespace", OnLeaveSpace);
            port.msg.Add<string>("_cntdel", OnContentDeleted);

            // Entering Idle last arms the trigger once every callback is in place.
            SetState(ToolState.Idle);
        }

        /// <summary>
        /// Trigger events are consumed only for a press this tool captured. A press while grabbing
        /// or with the panel focused falls through to base. If the panel gains focus before
        /// release, the release cancels the live measurement instead of running the up action.
        /// </summary>
        public override ToolController OnInputEvent(InputArgs args)
        {
            var ev = args.e;

            var key = ev.GetKey();
            var action = ev.action;

            if(key == InputKey.TRIGGER_AXIS)
            {
                switch(action)
                {
                    case InputEvent.Action.Down:
                        if(! rootTool.grab.hasFocus && ! uiPanel.focused) {
                            capturedTriggerDown = true;
                            triggerDownAction?.Invoke();
                            return this;
                        }
                    break;
                    case InputEvent.Action.HeldDown:
                        if(capturedTriggerDown) {
                            return this;
                        }
                    break;
                    case InputEvent.Action.Up:
                        if(capturedTriggerDown) {
                            capturedTriggerDown = false;
                            if(! uiPanel.focused) {
                                triggerUpAction?.Invoke();
                            } else {
                                CancelActiveMeasurement();
                            }
                            return this;
                        }
                    break;
                }
            }

            return base.OnInputEvent(args);
        }

        void UpdateReadout()
        {
            // The units enum is cast directly to the distance system and formatted each frame
            // while Measuring.
            readoutString = Wild.Utils.Units.FormatDistance((Wild.Utils.Units.DistanceSystem)settings.units, currentLength);
        }

        void ClearReadout()
        {
            readoutString = null;
        }

        /// <summary>
        /// Does nothing until attached. It updates ray and cursor visibility, and while Measuring
        /// it refreshes the content and readout from the new hit.
        /// </summary>
        void Update()
        {
            if(! attached) {
                return;
            }

            raycastVisible  = raycastActive;

            if(raycastVisible) {
                if(rootCursor.LaserPick(worldRay, float.PositiveInfinity, Wildspace.RaycastMask.Measure, out var hit)) {
                    cursorVisible   = true;
                    hitPoint        = hit.point;
                    hitNormal       = hit.normal;

                    data.cursorPos      = spaceT.InverseTransformPoint(hit.point);
                    data.cursorDir      = spaceT.InverseTransformDirection(hit.normal);
                    // Cursor size in space units. For example, 0.03 with tool scale 1 and space
                    // scale 0.5 gives 0.06.
                    data.cursorScale    = configCursorSize.Value * transform.lossyScale.x / spaceT.transform.lossyScale.x;
                    // Ray length along rayFrame's forward axis, capped by config. With the default
                    // 0.25, a hit 0.1 ahead gives 0.1 and a hit 2 ahead gives 0.25.
                    data.rayDist        = Mathf.Min(rayFrame.InverseTransformPoint(hit.point).z, configMaxRayLength.Value);
                } else {
                    cursorVisible   = false;
                    data.rayDist    = configMaxRayLength.Value;
                }

                if(state == ToolState.Measuring) {
                    UpdateMeasurement();
                    UpdateReadout();
                }
            } else
                cursorVisible = false;

            // While the panel is focused, the tool reports UI mode and the readout is hidden,
            // though readoutString is kept.
            bool uiMode = uiPanel.focused;
            rootTool.uiMode = uiMode;
            data.readout    = uiMode ? null : readoutString;

        }

        /// <summary>
        /// Clears only the local id and readout; no content is deleted here.
        /// </summary>
        private void OnDestroy()
        {
            ClearPending();
        }
    }
}
