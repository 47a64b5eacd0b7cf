/*
 * Drives a hand-held sketch tool: trigger presses start, extend and finish a stroke content object
 * through the Port API. A stroke either follows the cursor freely or, in surface mode, follows a
 * point cast onto sketchable surfaces. Strokes finished within the configured time limit of each
 * other collect in autoGroupContent. Once the limit passes with no new stroke, Update calls
 * FlushAutoGroup, which merges them into one group and hands that group to the pending undo
 * action. Color and mode stay in sync with a registered SketchController, and color and
 * surface-cursor state go into the shared serializer for the view. Each stroke needs StartMesh,
 * then UpdateMesh, then FinishMesh, with StartAutoGroup and FinishAutoGroup bracketing it.
 */
using System;
using System.Collections.Generic;
using Jalvofen;
using Port;
using UnityEngine;
using Color = UnityEngine.Color;
//using Wild.Math;

namespace Wild
{
    internal sealed class SketchToolController : ToolHeadController
    {
        private static readonly Location.LocalizedString sketchTriggerTip = new Location.LocalizedString("SketchTriggerTip");

        #region Config values
        public const float DefaultStrokeWidth = .01f;
        public const string StColorKey = "StColor";
        public const float MinSketchDistance = 0.005f;
        
        // Number of seconds between sketches before the sketches will be auto-grouped.
        private static ConfigFloat configSketchGroupLimit = Config.RegisterFloat("Config.Sketch.AutoGroupTimeLimit", 1f, 0, float.PositiveInfinity,
            "Number of seconds between sketches that will trigger automatic grouping.");
        /// <summary>
        /// When true, every stroke of one auto-group shares a single BulkSketchAction whose undo
        /// deletes the whole group; when false, each stroke gets its own StrokeSketchAction.
        /// </summary>
        private static ConfigBool configSketchUndoBulk = Config.RegisterBool("Config.Sketch.UndoBulk", true, "Undo any autogrouped sketch operations in a single bulk delete.");
        /// <summary>
        /// Chooses the ray in SketchCastRay: true casts straight along the cursor's forward, false
        /// tilts it halfway toward the cursor's down direction.
        /// </summary>
        private static ConfigBool configSketchAltRay = Config.RegisterBool("Config.Sketch.AltRay", true, "User alternate surface detection ray as opposed to desfault tool ray");
        /// <summary>
        /// Cast length in room-local meters; CastSurfaceSketchRay multiplies it by the room scale,
        /// so the default 100 at scale 2 casts 200 world units.
        /// </summary>
        private static ConfigFloat configSketchToSurfaceDistance =
            Config.RegisterFloat("Config.Sketch.sketchToSurfaceDistance", 100f, 0.001f, 100f, "Local distance, in meters, that triggers sketching onto surfaces");
        /// <summary>
        /// Weight given to the previous ray direction while a stroke is open: 0.8 keeps 80% of the
        /// last direction and takes 20% of the new one.
        /// </summary>
        private static ConfigFloat configSketchToSurfaceSmoothingAmount =
            Config.RegisterFloat("Config.Sketch.sketchToSurfaceSmoothingAmount", 0.8f, 0, 1, "Smoothing amount applied to sketching on surfaces");
        /// <summary>
        /// Multiplies the minimum point spacing to get the largest jump UpdateMesh accepts; with
        /// the defaults, 0.005 × 25 = 0.125 local units, and any farther move is dropped.
        /// </summary>
        private static ConfigFloat configSketchToSurfaceMaxDistanceFactor =
            Config.RegisterFloat("Config.Sketch.sketchToSurfaceMaxDistanceFactor", 25f, 1, 100, "Distance multiple used before pausing a sketch due to difference in distance");
        
        #endregion
        
        /// <summary>
        /// Exposes the same SketchToolSerializer this controller writes color and surface-cursor
        /// state into, for the tool's view to read.
        /// </summary>
        public override ISerializer serializer
        {
            get { return data; }
        }

        /// <summary>
        /// Trigger-axis binding with priority 1 that only attaches the sketch tooltip to the bound
        /// button; the press handling itself lives in OnInputEvent.
        /// </summary>
        private class SketchTriggerAction : ButtonAction<float>
        {
            public override int Priority
            {
                get { return 1; }
            }
            
            public override void OnBound(IButton<float> button)
            {
                button.Tooltip = sketchTriggerTip;
            }
        }
        
        /// <summary>
        /// Undo entry for sketching that learns through CommitSketchGroup which content an
        /// auto-group finally produced, since that is only known once FlushAutoGroup runs.
        /// </summary>
        private abstract class SketchAction : UndoRedoAction
        {
            public abstract void CommitSketchGroup(Content3d content);
        }
        
        /// <summary>
        /// Bulk undo for one auto-group: it records only the resulting content id and deletes or
        /// undeletes that single object.
        /// </summary>
        private class BulkSketchAction : SketchAction
        {
            public override string friendlyName
            {
                get { return "Group Sketch"; }
            }
            
            private SketchToolController sketchController;
            private string contentId;

            public BulkSketchAction(SketchToolController sketchController)
            {
                this.sketchController = sketchController;
            }

            public override void CommitSketchGroup(Content3d content)
            {
                contentId = content.id;
            }
            
            /// <summary>
            /// If undo comes before the time limit closed the group, flushing first makes
            /// FlushAutoGroup group the strokes and call CommitSketchGroup on this action, so
            /// contentId is set before the delete.
            /// </summary>
            public override void Undo()
            {
                if (string.IsNullOrEmpty(contentId))
                {
                    sketchController.FlushAutoGroup();
                }
                port.DeleteContent(contentId);
            }

            public override void Redo()
            {
                port.UndeleteContent(contentId);
            }
        }
        
        /// <summary>
        /// Per-stroke undo: each stroke's action links to the previous stroke's action in the same
        /// group, so a committed group reaches every stroke in it.
        /// </summary>
        private class StrokeSketchAction : SketchAction
        {
            public override string friendlyName
            {
                get { return "Sketch"; }
            }
            
            private SketchToolController sketchTool;
            private StrokeSketchAction lastAction;
            private Content3d sketchActionContent;
            private Content3d sketchGroupContent;

            private CommandBuilder undoCommands;
            private CommandBuilder redoCommands;
            
            public StrokeSketchAction(SketchToolController sketchTool, Content3d content3d, StrokeSketchAction lastAction = null)
            {
                this.sketchTool = sketchTool;
                this.lastAction = lastAction;
                this.sketchActionContent = content3d;
            }

            /// <summary>
            /// Walks the lastAction chain so earlier strokes, whose actions are no longer
            /// currentSketchAction, also learn the group they ended up in.
            /// </summary>
            public override void CommitSketchGroup(Content3d content)
            {
                sketchGroupContent = content;
                for (var action = lastAction; action != null; action = action.lastAction)
                {
                    // It so happens every sketch action should be contained in the same group by virtue 
                    // of the group logic surrounding the sketch tool.
                    action.sketchGroupContent = content;
                }
            }

            /// <summary>
            /// Commands are built once on the first undo and reused, so redo replays exactly the
            /// inverse of what was undone.
            /// </summary>
            public override void Undo()
            {
                if (sketchGroupContent == null)
                {
                    sketchTool.FlushAutoGroup();
                }
                
                if (undoCommands == null)
                {
                    undoCommands = new CommandBuilder();
                    redoCommands = new CommandBuilder();

                    // The stroke differs from the group content only when several strokes were
                    // grouped; it is then removed from the group, which is recentred. A lone
                    // stroke is its own group content and is simply deleted.
                    if (sketchActionContent != sketchGroupContent)
                    {
                        Group.DeleteChildAndRecenter((Group3d) sketchGroupContent, sketchActionContent.id, true, undoCommands, redoCommands);
                    }
                    else
                    {
                        undoCommands.AddDeleteContent(sketchActionContent.id);
                        redoCommands.AddUndeleteContent(sketchActionContent.id);
                    }
                }
                
                port.RunCommands(undoCommands);
            }

            public override void Redo()
            {
                port.RunCommands(redoCommands);
            }
        }

        private readonly SketchToolSerializer data = new SketchToolSerializer();
        
        private UIPanelToolController uiPanel;
        private UIViewController uiView;

        private SketchToolController.SketchTriggerAction sketchTriggerAction;

        /// <summary>
        /// Replaced by a fresh, initialized instance on every Attach; Detach removes the handlers
        /// subscribed to it.
        /// </summary>
        private SketchController sketchController = new SketchController();

        private Color _color;
        /// <summary>
        /// Copy of colorValues filled on Attach; FindColorIndex and ColorFromAngle index into it.
        /// </summary>
        private Color[] colorSet;

        [SerializeField] private Color[] colorValues;
       
        private bool hasEyedroppedColor;
        private int vertexCount;
        private Vec3List verts;
        /// <summary>
        /// Last vertex accepted into the stroke, in stroke-local units relative to startCursorPos;
        /// it starts at zero with the first vertex.
        /// </summary>
        private Vector3 lastPointPos;
        private Vector3 lastHitPointPos;

        /// <summary>
        /// World position of the stroke's first vertex; every later vertex is stored as an offset
        /// from it.
        /// </summary>
        private Vector3 startCursorPos;
        /// <summary>
        /// Room scale (x of lossyScale) captured at stroke start and at each surface hit; vertex
        /// offsets are divided by it.
        /// </summary>
        private float startScale;
        
        private bool isSketching;
        private string focusedSketchId;
        /// <summary>
        /// Stroke bounds in the vertices' local units, grown by a stroke-width cube around each
        /// accepted point.
        /// </summary>
        private Bounds currentBounds;

        public int defaultColorIndex;
        
        private bool inWorkshop;

        // Recently sketched items that will be grouped together once the auto-group time limit passes
        private List<Content3d> autoGroupContent = new List<Content3d>();

        // Holds a list of recently sketched items that may or may not be grouped together
        private List<Content3d> openAutoGroupContent = null;
        
        private Content3d currentSketchContent;
        
        // Game time that the last sketch was finished
        private float lastSketchTime;

        /// <summary>
        /// Undo action still waiting for its group; FlushAutoGroup commits and clears it, so the
        /// first stroke after a flush starts a new action.
        /// </summary>
        private SketchAction currentSketchAction;

        /// <summary>
        /// True in surface mode; Update then refreshes the surface cursor every frame.
        /// </summary>
        private bool offhandTriggerModifier = false;

        private bool surfacSketchActive = false;

        private RaycastHit hitInfo;

        /// <summary>
        /// Set from RAYHIT events; when false, CastSurfaceSketchRay reports no surface without
        /// casting.
        /// </summary>
        private bool isOverSketchable;
        private Vector3 strokeOffset;
        /// <summary>
        /// Distance from cursor to surface hit in room-local units; above 1 it scales the minimum
        /// point spacing in UpdateMesh.
        /// </summary>
        private float surfaceDistance;
        private bool validSurface;
        private Vector3 cursorWorldPos;
        private Vector3 lastDirection;

        /// <summary>
        /// Setting stores the color, writes its RGB (alpha dropped) to the serializer and pushes
        /// the matching palette index. A color not in the palette yields index colorValues.Length,
        /// which ColorIndexOnChanged ignores instead of indexing past the end.
        /// </summary>
        private Color color
        {
            get { return _color; }
            set
            {
                _color = value;

                data.color = new Vector3(value.r, value.g, value.b);
            
                var index = FindColorIndex(_color, colorValues.Length);
            
                sketchController.colorIndexController.Value = (uint) index;
            }
        }

        private Wildspace.SketchMode mode
        {
            get => sketchController.modeView.Value;
            set => sketchController.modeController.Value = value;
        }

        /// <summary>
        /// Fixed at DefaultStrokeWidth; used for bounds padding and the surface offset.
        /// </summary>
        private float strokeWidth
        {
            get => DefaultStrokeWidth;
        }

        private Ray SketchCastRay
        {
            get
            {
                var cursorTransform = rootCursor.transform;
                // (forward - up) scaled by 1/√2 points halfway between forward and down; Unity's
                // Ray normalizes the direction anyway.
                var direction = configSketchAltRay.Value
                    ? cursorTransform.forward
                    : (cursorTransform.forward - cursorTransform.up) * 0.70710677f;
                return new Ray(cursorTransform.position, direction);
            }
        }

        private LayerMask SketchLayerMask => player.primaryRoom.teleportInteractionMask;


        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);

            this.sketchTriggerAction = new SketchTriggerAction();
            this.toolBody.AddAction(InputKey.TRIGGER_AXIS, this.sketchTriggerAction);

            // A new SketchController is created and registered under "SK" on each attach; Detach
            // unsubscribes and unregisters it.
            sketchController = new SketchController();
            sketchController.Init(cursor.player);

            Singleton<WildspaceController>.Instance.RegisterInterface("SK", sketchController);

            sketchController.colorIndexView.OnChanged += ColorIndexOnChanged;
            sketchController.modeView.OnChanged += ModeOnChanged;
            // Called once directly so the raycast mask and surface flags match the current mode
            // before any change event fires.
            ModeOnChanged(sketchController.modeView.Value);

            // the controller is the same object between attaches
            var localUIPanel = this.uiPanel;
            if (localUIPanel == null) {
                this.uiView = new UIViewController();
                this.uiView.uiViewId = "SK";
                this.uiPanel = localUIPanel = new UIPanelToolController(cursor.player, "gts_showsketch");
                localUIPanel.Contents = this.uiView;
            }
            this.uiPanel.Contents = this.uiView;

            SendPartnerMessage("ws_Attach_ToolSettings", this.uiPanel);
            
            // colorSet must be filled before the color setter below runs, because FindColorIndex
            // scans it.
            colorSet = new Color[colorValues.Length];
            for (int i = 0; i < colorSet.Length; i++)
            {
                colorSet[i] = colorValues[i];
            }

            // Restores the last saved mode and color, falling back to Freeform and the palette
            // entry at defaultColorIndex.
            mode = player.RestoreToolData<Wildspace.SketchMode>("gts_sketchmode", Wildspace.SketchMode.Freeform);
            color = player.RestoreToolData<Color>(StColorKey, colorSet[defaultColorIndex]);

            isSketching = false;
            startScale = player.room.transform.lossyScale.x;

            // Tooltips stay on until the user first starts a stroke, which marks the tool as
            // learned.
            data.showTooltips = !PlayerController.GetSketchToolLearned(port.userid);
            
            rootTool.grab.IgnoreSpaceObjects();
            
        }

        /// <summary>
        /// Palette indexes come from the shared controller; out-of-range ones, including the
        /// colorValues.Length value the color setter sends for unmatched colors, are ignored.
        /// </summary>
        private void ColorIndexOnChanged(uint index)
        {
            if (index >= colorValues.Length)
            {
                return;
            }

            color = colorSet[index];
        }


        /// <summary>
        /// Surface mode turns on the surface raycast mask and the per-frame surface cursor; any
        /// mode change clears the active surface stroke and valid-surface flags.
        /// </summary>
        private void ModeOnChanged(Wildspace.SketchMode mode)
        {
            offhandTriggerModifier = mode == Wildspace.SketchMode.Surface;
            toolBody.ToolRaycastMask = offhandTriggerModifier
                ? Wildspace.RaycastMask.SurfaceSketch
                : Wildspace.RaycastMask.None;

            surfacSketchActive = false;
            validSurface = false;
        }
        

        public override void Detach()
        {
            // An open stroke is finished first so its content is ended and unlocked before the
            // tool detaches.
            if (isSketching) FinishMesh();

            toolBody.RemoveAction(InputKey.TRIGGER_AXIS, sketchTriggerAction);
            
            // Saved under the same keys Attach restores from.
            player.SaveToolData(StColorKey, color);
            player.SaveToolData<Wildspace.SketchMode>("gts_sketchmode", mode);
            
            sketchController.colorIndexView.OnChanged -= ColorIndexOnChanged;
            sketchController.modeView.OnChanged -= ModeOnChanged;
            Singleton<WildspaceController>.Instance.UnregisterInterface("SK");
            SendPartnerMessage("ws_Attach_ToolSettings", null);
            HidePointerRay();
            base.Detach();
        }

        public override ToolController OnInputEvent(InputArgs args)
        {
            InputEvent e = args.e;
            long inputId = e.GetKey();

            if (inputId == InputKey.TRIGGER_AXIS)
            {
                Axis1InputEvent axisEvent = e as Axis1InputEvent;

                if (axisEvent.action == InputEvent.Action.Down)
                {
                    // A stroke only starts when none is open and the device is on the same layer
                    // as the player's head.
                    if (!isSketching && device.layerKey == player.head.layerKey)
                    {
                        StartMesh();
                        data.showTooltips = false;
                        PlayerController.SetSketchToolLearned(true, port.userid);
                    }
                } else if (axisEvent.action == InputEvent.Action.HeldDown)
                {
                    if (isSketching)
                    {
                        UpdateMesh();
                    }
                }
                else if (axisEvent.action == InputEvent.Action.Up)
                {
                    if (isSketching)
                    {
                        FinishMesh();
                    }
                }

                // While a stroke is open, input is answered by this controller instead of being
                // passed to the base.
                if (isSketching)
                {
                    return this;
                }
            }
            else if (inputId == InputKey.RAYHIT)
            {
                RayHitInputEvent rayHitEvent = (RayHitInputEvent) e;

                if (e.action == InputEvent.Action.Down || e.action == InputEvent.Action.HeldDown)
                {
                    ColliderData colliderData = rayHitEvent.colliderData;
                    // No collider data counts as sketchable; otherwise the hit collider must carry
                    // the SurfaceSketch flag. Release clears it.
                    isOverSketchable = colliderData == null
                        || colliderData.raycastMask.HasFlag(Wildspace.RaycastMask.SurfaceSketch);
                }
                else if (e.action == InputEvent.Action.Up)
                {
                    isOverSketchable = false;
                }
            }

            return base.OnInputEvent(args);
        }

        /// <summary>
        /// Ends the stroke when a teleport moves the player into or out of the workshop relative to
        /// where the stroke began; size is not used.
        /// </summary>
        private void OnPlayerTeleported(bool inWorkshop, float size)
        {
            if (this.inWorkshop != inWorkshop)
            {
                this.FinishMesh();
            }
        }

        /// <summary>
        /// Moves the pending list into openAutoGroupContent and nulls autoGroupContent, which also
        /// stops Update from flushing mid-stroke. A second call without FinishAutoGroup hits the
        /// null and only logs.
        /// </summary>
        void StartAutoGroup()
        {
            if(autoGroupContent == null)
            {
                UnityEngine.Debug.LogWarning("It seems StartAutoGroup has been called twice.");
                return;
            }

            openAutoGroupContent = autoGroupContent;
            autoGroupContent = null;
        }

        /// <summary>
        /// Adds the finished stroke, hands the list back and stamps lastSketchTime, from which
        /// Update measures the grouping time limit.
        /// </summary>
        void FinishAutoGroup(Content3d content)
        {
            if(openAutoGroupContent == null)
            {
                UnityEngine.Debug.LogWarning("It seems StartAutoGroup has not been called.");
                return;
            }

            openAutoGroupContent.Add(content);
            autoGroupContent = openAutoGroupContent;
            openAutoGroupContent = null;

            lastSketchTime = Time.time;
        }

        void SetSketchesVisible()
        {
            device.room.space.SetVisibility(Wildspace.VisibilityNodes.sketches, true);
        }

        /// <summary>
        /// On a hit, lifts the cursor off the surface along the normal by half the stroke width in
        /// world units: at room scale 2, 2 × 0.01 × 0.5 = 0.01. Position and normal go to the
        /// serializer in space-local coordinates for the view's surface cursor.
        /// </summary>
        void SetSurfaceCursor()
        {
            this.validSurface = CastSurfaceSketchRay(out hitInfo);
            if (this.validSurface)
            {
                startScale = player.room.transform.lossyScale.x;
                strokeOffset = hitInfo.normal * (startScale * strokeWidth * 0.5f);
                surfaceDistance = (hitInfo.point - rootCursor.transform.position).magnitude / startScale;
                cursorWorldPos = hitInfo.point + strokeOffset;
                data.cursorNormal = player.room.space.spaceTransform.InverseTransformDirection(hitInfo.normal);
                data.cursorPos = player.room.space.spaceTransform.InverseTransformPoint(cursorWorldPos);
                data.surfaceSketch = true;
            } else {
                data.surfaceSketch = false;
            };
        }
        
        /// <summary>
        /// Opens a stroke: reserves the auto-group list, subscribes to teleport messages and
        /// creates the content with a single vertex at its origin.
        /// </summary>
        void StartMesh()
        {
            StartAutoGroup();
            SetSketchesVisible();

            inWorkshop = player.room.inWorkshop;
            port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleported);

            isSketching = true;
            vertexCount = 0;

            SketchMeshUpdate newSketch = new SketchMeshUpdate();
            verts = new Vec3List();
            verts.points = new List<Vec3>();

            startScale = player.room.transform.lossyScale.x;
            
            var foundStartPoint = false;
            surfacSketchActive = false;
            // A valid surface at press time makes this a surface stroke starting at the lifted hit
            // point; otherwise it starts at the cursor.
            if (this.validSurface)
            {
                surfacSketchActive = true;
                this.startCursorPos = this.cursorWorldPos;
                foundStartPoint = true;
            }

            if (!foundStartPoint &&!surfacSketchActive)
            {
                startCursorPos = rootCursor.transform.position;
            }

            
            // Position and scale are expressed in the space's local frame; the scale is the room's
            // world scale, matching the division by startScale applied to vertices.
            newSketch.position = PortSdk.PortVec(player.room.space.spaceTransform.InverseTransformPoint(startCursorPos));
            newSketch.scale = PortSdk.PortVec(player.room.space.spaceTransform.InverseTransformVector(player.room.transform.lossyScale));
            newSketch.rotation = PortSdk.PortVec(Quaternion.identity);
            newSketch.parentid = port.spaceid;
            newSketch.color = PortSdk.PortColor(this.color);

            newSketch.state = SketchMeshUpdate.SketchState.Start;

            var basePointPos = lastPointPos = Vector3.zero;
            // Initial bounds are a stroke-width cube around the origin vertex.
            currentBounds = new Bounds(basePointPos, Vector3.one * strokeWidth);
            newSketch.center = PortSdk.PortVec(currentBounds.center);
            newSketch.extents = PortSdk.PortVec(currentBounds.extents);
            
            verts.points.Add(PortSdk.PortVec(basePointPos));
            newSketch.vertices = verts;
            vertexCount++;

            currentSketchContent = (Port.Content3d) PortSdk.Instance.port.CreateContent(newSketch, "[zclz]");
        }

        /// <summary>
        /// Appends the current cursor point to the stroke when it has moved far enough, but not too
        /// far, from the last accepted vertex.
        /// </summary>
        void UpdateMesh()
        {
            var newCursorPoint = Vector3.zero;
            bool didSurfaceSketch = false;
            // Surface strokes follow the surface cursor and freeform strokes the raw cursor, both
            // as offsets from the start divided by startScale.
            if (this.validSurface && this.surfacSketchActive)
            {
                newCursorPoint = (this.cursorWorldPos - startCursorPos) / startScale;
                didSurfaceSketch = true;
            }
            if (!didSurfaceSketch && !surfacSketchActive)
            {
                newCursorPoint = (rootCursor.transform.position - startCursorPos) / startScale;
            }

            var minSketchDistance = MinSketchDistance;
            // Far from the surface the spacing grows with distance: at surfaceDistance 4 the
            // minimum becomes 0.005 × 4 = 0.02.
            if (this.surfacSketchActive && surfaceDistance > 1)
            {
                minSketchDistance = MinSketchDistance * surfaceDistance;
            }

            // Squared lengths are compared with squared limits, so no square root is needed.
            var segDelta = Vector3.SqrMagnitude(newCursorPoint - lastPointPos);
            var maxPathLength = minSketchDistance * configSketchToSurfaceMaxDistanceFactor.Value;

            // A jump of at least maxPathLength (0.125 with defaults) is dropped without moving
            // lastPointPos, pausing the stroke until the cursor comes back near it.
            if (segDelta >= maxPathLength * maxPathLength)
            {
                return;
            }
            
            // Only moves past the minimum spacing add a vertex: with the default 0.005, a 0.004
            // step is skipped and a 0.006 step is kept.
            if (segDelta > minSketchDistance * minSketchDistance)
            {
                vertexCount++;
                lastPointPos = newCursorPoint;
                verts.points.Add(PortSdk.PortVec(lastPointPos));

                var newBounds = currentBounds;
                
                newBounds.Encapsulate(new Bounds(newCursorPoint, Vector3.one * strokeWidth));

                var newSketch = new SketchMeshUpdate(currentSketchContent.id);
                newSketch.vertices = verts;
                // Center and extents are sent only when the bounds actually grew.
                if (newBounds != currentBounds)
                {
                    newSketch.center = PortSdk.PortVec(newBounds.center);
                    newSketch.extents = PortSdk.PortVec(newBounds.extents);

                    currentBounds = newBounds;
                }

                PortSdk.Instance.port.UpdateContent(newSketch);
            }
        }


        /// <summary>
        /// Looks for a sketchable surface along SketchCastRay, showing the pointer ray on a hit and
        /// hiding it otherwise.
        /// </summary>
        private bool CastSurfaceSketchRay(out RaycastHit hitInfo)
        {
            LayerMask layerMask = this.SketchLayerMask;
            var ray = this.SketchCastRay;
            // While sketching, the direction is blended toward the previous one; lastDirection is
            // updated on every call, even when the check below returns early.
            ray.direction = this.isSketching
                ? Vector3.Lerp(ray.direction, lastDirection, configSketchToSurfaceSmoothingAmount.Value)
                : ray.direction;
            lastDirection = ray.direction;
            var defaultCastDistance = configSketchToSurfaceDistance.Value * startScale;

            RaycastHit defaultReturnValue = new RaycastHit();

            if (!isOverSketchable)
            {
                this.HidePointerRay();
                hitInfo = defaultReturnValue;
                return false;
            }
            
            RaycastHit[] hitInfos =
                Raycast.RaycastAll(ray, defaultCastDistance, layerMask, QueryTriggerInteraction.Ignore, Wildspace.RaycastMask.SurfaceSketch, out var count);
            
            if (count > 0)
            {
                ShowPointerRay();
                // Takes the first entry RaycastAll returned; count tells how many entries are
                // valid.
                hitInfo = hitInfos[0];
                return true;
            } else {
                this.HidePointerRay();
                hitInfo = defaultReturnValue;
                return false;
            }
        }

        /// <summary>
        /// Closes a stroke; the teleport subscription is removed even when no stroke is open.
        /// </summary>
        void FinishMesh()
        {
            port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleported);

            if (isSketching)
            {
                isSketching = false;

                if (currentSketchContent != null)
                {
                    var contentId = currentSketchContent.id;
                    // A stroke with more than its first vertex is ended, unlocked and added to the
                    // auto-group; a single-point stroke is unlocked and deleted, and the pending
                    // list is restored without it.
                    if (verts.points.Count > 1)
                    {
                        var newSketch = new SketchMeshUpdate();
                        newSketch.id = contentId;
                        newSketch.state = SketchMeshUpdate.SketchState.End;
                        PortSdk.Instance.port.UpdateContent(newSketch);
                        PortSdk.Instance.port.Unlock(contentId);

                        FinishAutoGroup(currentSketchContent);

                        // Bulk mode creates one action for the first stroke after a flush and
                        // reuses it for the rest of the group; per-stroke mode sends a new action
                        // chained to the previous one.
                        if (configSketchUndoBulk.Value)
                        {
                            if (currentSketchAction == null)
                            {
                                currentSketchAction = new BulkSketchAction(this);
                                Wildspace.Events.SendUndoRedoAction(port.msg, currentSketchAction);
                            }
                        }
                        else
                        {
                            currentSketchAction =
                                new StrokeSketchAction(this, currentSketchContent, currentSketchAction as StrokeSketchAction);
                            Wildspace.Events.SendUndoRedoAction(port.msg, currentSketchAction);
                        }
                    }
                    else
                    {
                        PortSdk.Instance.port.Unlock(contentId);
                        PortSdk.Instance.port.DeleteContent(contentId);
                        autoGroupContent = openAutoGroupContent;
                        openAutoGroupContent = null;
                    }
                }
            }
        }


        #region Color
        /// <summary>
        /// Picks a palette color from the trackpad and, if stroke content exists, pushes the
        /// material pack's selected color to it.
        /// </summary>
        void OnTrackpadHold(Vector2 trackpadAxis, IList<IAbility> focus)
        {
            PickColor(trackpadAxis, focus);

            if (currentSketchContent != null)
            {
                var newSketch = new SketchMeshUpdate(currentSketchContent.id);

                var color = player.room.materialPack._selectedColor;

                newSketch.color.value = new Vec4(color.r, color.g, color.b, color.a);
                port.UpdateContent(newSketch);
            }
        }

        /// <summary>
        /// Vector2.Angle gives 0–180 from straight down, and the right half is mirrored to 180–360
        /// so the whole pad covers the circle. With 8 colors, (-1, 0) gives 90 and index 2, and (1,
        /// 0) gives 270 and index 6.
        /// </summary>
        void PickColor(Vector2 trackpadAxis, IList<IAbility> focus)
        {
            if (trackpadAxis.x <= 0)
            {
                float angle = Vector2.Angle(Vector2.down, trackpadAxis);
                color = ColorFromAngle(angle);
                return;
            }

            float angle2 = Vector2.Angle(Vector2.down, trackpadAxis);
            color = ColorFromAngle(360 - angle2);
        }

        /// <summary>
        /// Sets hasEyedroppedColor when any focused ability is an interactable IPaintable; while
        /// the flag stays false, the color falls back to white.
        /// </summary>
        void EyeDrop(IList<IAbility> focus)
        {
            foreach (var ab in focus)
            {
                IPaintable paintable = ab as IPaintable;
                if (paintable != null && paintable.IsInteractable(rootCursor))
                {
                    hasEyedroppedColor = true;
                    break;
                }
            }

            if (!hasEyedroppedColor)
            {
                color = Color.white;
            }
        }
        #endregion

        /// <summary>
        /// Returns the first palette index whose color equals the given one, or defaultValue if
        /// none does.
        /// </summary>
        int FindColorIndex(Color color, int defaultValue)
        {
            var index = defaultValue;
            
            for(var i = 0; i < colorSet.Length; i++)
            {
                if(colorSet[i] == color)
                {
                    index = i;
                    break;
                }
            }
            
            return index;
        }

        /// <summary>
        /// Maps 0–360 degrees evenly onto the palette: index = floor(angle / 360 × count).
        /// </summary>
        Color ColorFromAngle(float angle)
        {
            int color = Mathf.FloorToInt((angle / 360) * colorValues.Length);
            return colorSet[color];
        }

        /// <summary>
        /// Closes the current auto-group: two or more strokes are grouped into new group content,
        /// and a single stroke stands alone. The result is committed to the pending undo action,
        /// which is then released. Needs a non-empty list.
        /// </summary>
        private void FlushAutoGroup()
        {
            Content3d sketchContent;
            
            if (autoGroupContent.Count > 1)
            {
                var groupResults = Group.GroupContent(port.spaceid, autoGroupContent);
                sketchContent = (Content3d) port.FindContent(groupResults.groupId);
            }
            else
            {
                sketchContent = autoGroupContent[0];
            }

            autoGroupContent.Clear();
            
            if (currentSketchAction != null)
            {
                currentSketchAction.CommitSketchGroup(sketchContent);
                currentSketchAction = null;
            }
        }

        /// <summary>
        /// Refreshes the surface cursor in surface mode, and closes the auto-group once no stroke
        /// has finished for longer than the limit (more than 1 s with the default).
        /// </summary>
        void Update()
        {
            if (offhandTriggerModifier)
            {
                SetSurfaceCursor();
            }
            else
            {
                data.surfaceSketch = false;
            }

            // Null means a stroke is open, so grouping waits for it to finish.
            if(autoGroupContent == null) return;
            
            // auto-group closing
            if (autoGroupContent.Count > 0)
            {
                var timeSinceLastStroke = Time.time - lastSketchTime;
                if (timeSinceLastStroke > configSketchGroupLimit.Value)
                {
                    FlushAutoGroup();
                }
            }
        }
    }
}
