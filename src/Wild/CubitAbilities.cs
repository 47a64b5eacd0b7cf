/*
 * Lets a user resize a cube by grabbing one of its faces. A cursor is assigned with
 * SetFaceEditingCursor, and OnFaceHover picks the face whose outward normal points most toward it.
 * OnFaceGrab records the grab offset and starting pose and locks the content. OnFaceDrag streams
 * resized updates. OnFaceRelease sends the final update, unlocks, and records a move action for
 * undo. The static GetFaceDraggedTransform holds the geometry: the opposite face stays fixed while
 * the grabbed face follows the cursor, optionally grid-snapped. While enableFaceEditing is set the
 * object reports itself locked.
 */
using Port;
using System;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Wild
{
    public class CubitAbilities : PaintableGrabbable, IGroupable
    {
        [NonSerialized] public bool enableFaceEditing = false;
        /// <summary>
        /// Index order is +X, -X, +Y, -Y, +Z, -Z; currentFaceI indexes this table.
        /// </summary>
        public static readonly Vector3[] localFaceNormals =
        {
            new Vector3(1f, 0f, 0f),
            new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f),
            new Vector3(0f, -1f, 0f),
            new Vector3(0f, 0f, 1f),
            new Vector3(0f, 0f, -1f)
        };

        private int currentFaceI = -1;

        private bool grabbingFace = false;
        private float grabbedFaceLocalScaledOffset = 0f;

        private CursorController faceEditingCursor = null;

        public TransformSerializer startTransform;

        public CubeUpdate startUpdate = null;

        private Port.Cube cube { get { return content as Port.Cube; } }

        public Bounds bounds => so.GetBounds();

        public Bounds localBounds => so.localBounds;

        public override bool isLocked => base.isLocked || enableFaceEditing;

        #region TASK dirty face methods
        public void OnFaceGrab()
        {
            Vector3 worldGrabbedScale = transform.localScale;
            Vector3 scaledGrabbedPos = Vector3.Scale(transform.InverseTransformPoint(faceEditingCursor.transform.position), worldGrabbedScale);
            Vector3 normal = localFaceNormals[currentFaceI];
            // Distance from the grabbed face to the cursor along that face's axis, in scaled
            // units. On the +X face of a cube scaled 2, a cursor at local x 0.6 gives 1.2 - 1.0 =
            // 0.2. On the -X face, local x -0.6 gives -1.2 + 1.0 = -0.2.
            grabbedFaceLocalScaledOffset = Vector3.Dot(scaledGrabbedPos, normal.Abs()) - Vector3.Dot(0.5f * worldGrabbedScale, normal);

            grabbingFace = true;

            // The starting pose, kept as the undo "before" state for when the drag ends.
            startUpdate = new CubeUpdate();
            startUpdate.id = content.id;
            startUpdate.position = transform.localPosition.PortVec();
            startUpdate.rotation = transform.localRotation.PortVec();
            startUpdate.scale = worldGrabbedScale.PortVec();

            port.Lock(content.id);
        }
        public void OnFaceDrag(bool measureOn = false)
        {
            port.UpdateContent(GetFaceDraggedUpdate(measureOn));
        }

        public int OnFaceHover()
        {
            // While a face is held, hovering returns -1 and leaves currentFaceI unchanged, so the
            // drag keeps its face.
            return grabbingFace ? -1 : UpdateSelectedFace(faceEditingCursor.transform.position);
        }
        public void OnFaceRelease()
        {
            if (grabbingFace)
            {
                port.UpdateContent(GetFaceDraggedUpdate());
                port.Unlock(content.id);

                // The "after" state is recomputed from the cursor at release, matching the update
                // sent just above.
                Wildspace.Events.SendUndoRedoAction(port.msg, new ContentMoveAction(content.id, startUpdate, GetFaceDraggedUpdate()));
                startUpdate = null;

                grabbingFace = false;
            }
        }
        private CubeUpdate GetFaceDraggedUpdate(bool measureOn = false)
        {
            TransformSerializer draggedTransform = GetFaceDraggedTransform();
            CubeUpdate r = new CubeUpdate();
            r.id = content.id;
            r.position = draggedTransform.position.PortVec();
            r.scale = draggedTransform.scale.PortVec();
            r.rotation = draggedTransform.rotation.PortVec();
            r.measuring = measureOn;
            return r;
        }
        private TransformSerializer GetFaceDraggedTransform()
        {
            return GetFaceDraggedTransform(currentFaceI, faceEditingCursor.transform.position, grabbedFaceLocalScaledOffset, transform, faceEditingCursor.player.GrabParams.Grid);
        }

        public static TransformSerializer GetFaceDraggedTransform(int currentFaceI, Vector3 grabPositionWorld, float grabOffset, Transform grabbedTransform, GridController grid)
        {
            TransformSerializer r = new TransformSerializer();
            Vector3 normalAbs = localFaceNormals[currentFaceI].Abs();
            // Cursor position in scaled local units with the grab offset removed along the face
            // axis, so at the moment of the grab it lies on the face itself.
            Vector3 scaledGrabbedPos = grabbedTransform.InverseTransformPoint(grabPositionWorld).MultiplyBy(grabbedTransform.localScale) - grabOffset * normalAbs;

            Vector3 scaledGrabbedSignNotAbs = scaledGrabbedPos.Sign();
            // Position of the face opposite the side the cursor is on; absolute scale keeps a
            // negative scale from flipping it.
            Vector3 offset = -0.5f * Vector3.Scale(scaledGrabbedSignNotAbs, grabbedTransform.localScale.Abs()); //Abs both to force inward resize if pushed outside
            // Size measured from that fixed opposite face to the cursor: continuing the +X example
            // with the cursor moved to local x 0.8, 1.6 - 0.2 = 1.4, offset -1.0, so finalPos.x =
            // 2.4.
            Vector3 finalPos = scaledGrabbedPos - offset; // if outside of original bounds on either axis, keep outside size shrink inside size

            if (grid != null)
                finalPos = grid.SnapLocalScale(finalPos);
            // Shift of the centre along the face axis only: 0.5 * 2.4 - 1.0 = 0.2, so the centre
            // moves 0.2 along local X while the -X face stays at -1.0 and the grabbed face lands
            // at 1.4.
            Vector3 finalNormalScaled = Vector3.Scale(0.5f * finalPos + offset, normalAbs);

            r.rotation = grabbedTransform.localRotation;
            r.position = grabbedTransform.localPosition + grabbedTransform.localRotation * finalNormalScaled;
            // Keeps the current scale on the other two axes and takes the absolute new size on the
            // face axis, 2.4 in the example.
            r.scale = Vector3.Scale(grabbedTransform.localScale, Vector3.one - normalAbs) + Vector3.Scale(finalPos.Abs(), normalAbs);

            return r;
        }
        private int UpdateSelectedFace(Vector3 worldHandPosition)
        {
            currentFaceI = -1;
            int closestFaceI = -1;
            // The smallest negated dot product wins, which is the largest dot between a normal and
            // the local hand position, so the face pointing most toward the hand is chosen.
            float maxCos = 9999f;
            Vector3 localHandPosition = transform.InverseTransformPoint(worldHandPosition);
            for (int i = 0; i < localFaceNormals.Length; i++)
            {
                float cosine = -Vector3.Dot(localFaceNormals[i], localHandPosition);
                if (cosine < maxCos)
                {
                    maxCos = cosine;
                    closestFaceI = i;
                }
            }
            currentFaceI = closestFaceI;
            return currentFaceI;
        }
        #endregion TASK dirty face methods

        internal void SetFaceEditingCursor(CursorController curs)
        {
            faceEditingCursor = curs;
        }

        Transform IGroupable.transform => transform;
        public Port.Content3d groupableContent
        {
            // Grouping uses link when present, otherwise this object's own content.
            get { return link != null ? link : (Port.Content3d)content; }
        }
    }
}
