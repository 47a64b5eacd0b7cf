/*
 * A grab ability for 3D content in a space. A drag locks the content for this peer. Each transform
 * is snapped by the surface snapper and the grid before being sent as a content update. Stopping a
 * drag records an undo step and unlocks. A throw starts a delete operation that finishes when the
 * throw completes, with CancelThrow as its undo callback. hierarchyContent (the link when present,
 * otherwise the content) is the id for locks, updates and undo, so Init must run before any grab.
 */
using UnityEngine;
using Port;

namespace Wild {
    public class SpaceObjectGrabbable : Throwable, ISpaceObjectAbility
    {
        public Content3d content { get; protected set; }
        public Content3d link { get; private set; }
        public Content3d hierarchyContent { get; private set; }
        public ISpaceObject so { get; protected set; }
        public override string abilityId { get => "so_"+hierarchyContent.id; }
        private GridController grid;
        private Vector3 lastSnapPosition = Vector3.zero;
        private Quaternion lastSnapRotation = Quaternion.identity;
        public bool ignoreGlobalSnapping;
        ObjectSurfaceSnapperAlt objectSurfaceSnapper = null;

        public void Init(Content3d content, Content3d link3d, ISpaceObject so) {
            this.content = content;
            this.link = link3d;
            this.hierarchyContent = link3d != null ? link3d : content;
            this.so = so;
        }

        public override void OnGrabDown(CursorController cursor) {
            base.OnGrabDown(cursor);

            var gp = currentCursor.player.GrabParams;
            // The lock and the snapping baselines are set only when the base handler started a
            // drag; startPos and startRot are that drag's initial pose.
            if (dragging) {
                port.Lock(hierarchyContent.id, LockLevel.self);
                grid = gp.Grid;
                lastSnapPosition = startPos;
                lastSnapRotation = startRot;
            }

            // Each grab gets a new snapper in the Casting state when surface snapping is on;
            // OnGrabUp drops it.
            if (gp.SurfaceSnap)
                objectSurfaceSnapper = new ObjectSurfaceSnapperAlt(grabTransform);
        }

        public override void OnGrabHold(CursorController cursor) {
            base.OnGrabHold(cursor);
        }

        public override void OnGrabUp(CursorController cursor) {
            base.OnGrabUp(cursor);
            objectSurfaceSnapper = null;
            objectSurfaceSnapper = null;
        }

        protected virtual Content3dUpdate AllocTransformUpdate(string contentId) {
            return new Content3dUpdate(hierarchyContent.id);
        }

        /// <summary>
        /// Snaps first unless ignoreGlobalSnapping is set, then sends the result as a local-space
        /// content update.
        /// </summary>
        protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale) {
            if (!ignoreGlobalSnapping)
                SnapTransform(ref newPos, ref newRot, ref newLocalScale);
            var sendContent = AllocTransformUpdate(hierarchyContent.id);
            sendContent.position = PortSdk.PortVec(newPos);
            sendContent.rotation = PortSdk.PortVec(newRot);
            sendContent.scale = PortSdk.PortVec(newLocalScale);
            port.UpdateContent(sendContent);
        }

        /// <summary>
        /// Applies the snaps in order: the surface snapper, then grid rotation, grid scale and grid
        /// position. The grid stages work on the surface snapper's output and can override it.
        /// </summary>
        protected void SnapTransform(ref Vector3 newPos, ref Quaternion newRot, ref Vector3 newLocalScale) {
            bool snapToGround = false;
            if (objectSurfaceSnapper != null) {
                TRS t = new TRS(newPos, newRot, newLocalScale);
                // Player scale is the room's x lossy scale. The snapper can change only position
                // and rotation, so t's scale is not copied back.
                if (objectSurfaceSnapper.Update(
                    so.localBounds,
                    currentCursor.transform.position,
                    currentCursor.device.room.transform.lossyScale.x * 1f,
                    currentCursor.device.velocity,
                    currentCursor.device.room.teleportInteractionMask,
                    ref t
                )) {
                    // Rumbles only on the call where a new surface snap begins.
                    currentCursor.device.Rumble(600.0F);
                }
                newPos = t.translation;
                newRot = t.rotation;
            }

            if (grid != null) {
                if (!throwing) {
                    // Rotation snapping is skipped during a throw and while an axis constraint is
                    // active.
                    if (currentAxis == null || !currentAxis.constraintsOn) {
                        var ang = Mathf.Abs(Quaternion.Angle(lastSnapRotation, newRot));
                        // A hysteresis on rotation: the grid rotation recomputes only after
                        // turning at least 70% of the grid angle from the last snapped rotation,
                        // which is 10.5° for a 15° grid. Until then the last snapped rotation is
                        // held.
                        if (snapToGround || ang >= grid.gridAngle*0.7f) {
                            var cursorLocalPos = so.spaceT.InverseTransformPoint(currentCursor.transform.position);
                            var snapped = grid.SnapLocal(newRot, newPos, cursorLocalPos);
                            newRot = snapped.rotation;
                            newPos = snapped.position;
                            lastSnapRotation = newRot;
                        }
                        else {
                            newPos = GetPositionFromSnappedRotation(newPos, newRot, lastSnapRotation);
                            newRot = lastSnapRotation;
                        }
                    }
                }
                if (scaling)
                    newLocalScale = grid.SnapLocalScale(newLocalScale);
                // A cell size of 0 turns off position snapping.
                if (grid.gridCellSize != 0 && !throwing) {
                    var localBounds = so.localBounds;

                    if (!snapToGround && grid.enforceAlwaysSnap) {
                        float d = (newPos - lastSnapPosition).magnitude;
                        var size = localBounds.size;
                        // The position re-snaps only after moving 90% of the smallest of the cell
                        // size and the local bounds dimensions. For a 0.25 cell and bounds (0.1,
                        // 0.5, 0.3), that is 0.09; below it, the last snapped position is held.
                        float minSize = Mathf.Min(grid.gridCellSize, size.x, size.y, size.z);
                        if (d >= minSize*0.9f) {
                            newPos = grid.SnapLocalBounds(newPos, newRot, newLocalScale, localBounds);
                            lastSnapPosition = newPos;
                        }
                        else {
                            newPos = lastSnapPosition;
                        }
                    } else {
                        newPos = grid.SnapLocalBounds(newPos, newRot, newLocalScale, localBounds);
                    }
                }
            }
        }

        /// <summary>
        /// The lock is kept while throwing. This includes the call from OnThrowComplete, which runs
        /// while throwing is still true.
        /// </summary>
        protected override void ReleaseObject() {
            if (throwing)
                return;
            port.Unlock(hierarchyContent.id);
        }

        IDeleteContentOperation deleteOp;
        /// <summary>
        /// The delete operation starts before the object flies. Its undo restores the pre-grab pose
        /// and calls CancelThrow, and deleteOp is kept for ThrowComplete to finish.
        /// </summary>
        protected override bool StartThrow(Vector3 velocity, Vector3 angularVelocity) {
            var opts = new DeleteContent3dOptions {
                id = hierarchyContent.id,
                undoTransform = new TRS {
                    translation = this.startPos,
                    rotation = this.startRot,
                    scale = this.startSca
                },
                undoCallback = CancelThrow
            };
            deleteOp = lastActiveCursor.device.room.space.StartDeleteContent(opts);
            return base.StartThrow(velocity, angularVelocity);
        }

        protected virtual UndoRedoAction CreateDragUndoRedoAction(CursorController cursor) {
            return new ContentMoveAction(hierarchyContent.id, GetStartTransformUpdate(), GetCurrentTransformUpdate());
        }

        protected override void StopDrag(bool cancel = false) {
            var cursor = currentCursor;
            base.StopDrag(cancel);
            // Cancelled drags and drags that turned into throws record no undo step and do not
            // unlock here.
            if (!cancel && !throwing) {
                var undoAction = CreateDragUndoRedoAction(cursor);
                Wildspace.Events.SendUndoRedoAction(port.msg, undoAction);
                ReleaseObject();
            }
        }

        protected override void StopScale() {
            base.StopScale();
            // Records the scale gesture as an undo step from the start transform to the current
            // local transform.
            var undoAction = new ContentMoveAction(content.id, GetStartTransformUpdate(), GetCurrentTransformUpdate());
            Wildspace.Events.SendUndoRedoAction(port.msg, undoAction);
        }

        protected virtual Content3dUpdate GetStartTransformUpdate() {
            return new Content3dUpdate(hierarchyContent.id) {
                position = PortSdk.PortVec(startPos),
                rotation = PortSdk.PortVec(startRot),
                scale = PortSdk.PortVec(startSca)
            };
        }

        protected virtual Content3dUpdate GetCurrentTransformUpdate() {
            return new Content3dUpdate(hierarchyContent.id) {
                position = PortSdk.PortVec(grabTransform.localPosition),
                rotation = PortSdk.PortVec(grabTransform.localRotation),
                scale = PortSdk.PortVec(grabTransform.localScale)
            };
        }

        /// <summary>
        /// Finishes the delete begun in StartThrow, so it assumes StartThrow ran for this throw.
        /// </summary>
        protected override void ThrowComplete() {
            deleteOp.Finish();
            deleteOp = null;
        }

        public override bool isLocked {
            get {
                // A grab counts as locked when either the transform lock flag is set or another
                // peer holds the lock.
                return transformLocked || portLocked;
            }
        }

        /// <summary>
        /// This hides the component's enabled property. The getter reports the content's transform
        /// lock, not the component state. The setter sends an atomic update with transformLocked
        /// set to the opposite of value, then sets the component state.
        /// </summary>
        public bool enabled {
            get {
                return !transformLocked;
            }
            set {
                var update = new Content3dUpdate(hierarchyContent.id);
                update.transformLocked = !value;
                port.UpdateAtomicContent(update);
                base.enabled = value;
            }
        }

        public bool transformLocked {
            get { return hierarchyContent.transformLocked; }
        }

        public bool portLocked {
            get { return hierarchyContent.lockstate.isPeer; }
        }

        /// <summary>
        /// Unlocks after cancelling unless a throw is in progress.
        /// </summary>
        public override void CancelGrab() {
            base.CancelGrab();
            ReleaseObject();
        }

        /// <summary>
        /// Deletes at once through the given space, with the same options a throw uses, and always
        /// returns true.
        /// </summary>
        public bool DebugThrowDelete(SpaceController space) {
            var opts = new DeleteContent3dOptions {
                id = hierarchyContent.id,
                undoTransform = new TRS {
                    translation = this.startPos,
                    rotation = this.startRot,
                    scale = this.startSca
                },
                undoCallback = CancelThrow
            };
            var spaceOp = space.StartDeleteContent(opts);
            spaceOp.Finish();
            return true;
        }
    }
}
