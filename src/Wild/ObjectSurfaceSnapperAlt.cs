/*
 * A per-grab state machine that pins a dragged object flat against a surface. In Casting, each
 * Update casts a short ray from the face of the object's local bounds that faces the dominant axis
 * of the cursor velocity. On a hit it stores the hit and the cursor position, rotates and moves
 * the transform so that face lies on the surface, and switches to SnappedActive. In SnappedActive,
 * it reapplies the same constraint each call until the cursor moves out of the configured range
 * along the surface normal, then returns to Casting. Inactive is handled by neither branch, so
 * Update then leaves the transform untouched.
 */
using UnityEngine;

namespace Wild {
    class ObjectSurfaceSnapperAlt {
        public enum SnapState
        {
            Inactive,
            Casting,
            SnappedActive,
        }

        /// <summary>
        /// Update returns true only on the call where a new snap begins.
        /// </summary>
        public SnapState snapState;
        Transform objToSnap;

        // nearest surface from localBounds surface along velocity
        RaycastHit hitInfo;
        ColliderData hitCollider;

        // start position for the current snap
        Vector3 startSnapPos;
        /// <summary>
        /// Cursor position at snap time; SnappedToSurfaceActive measures cursor travel along the
        /// hit normal from here.
        /// </summary>
        Vector3 startCursorPos;

        // local ray from localBounds surface
        Ray localSnapRay;

        /// <summary>
        /// With the default of 0, no velocity falls below the threshold, so even a still cursor
        /// casts; a zero velocity then casts along +x, because Mathf.Sign(0) is 1.
        /// </summary>
        static ConfigFloat configSnapVelocityThreshold = Config.RegisterFloat("Feature.SurfaceSnap.VelocityThreshold", 0f, 0f, float.PositiveInfinity, "Velocity magnitude threshold.  Velocities below this threshold will not trigger snapping.");
        /// <summary>
        /// RangeMin and RangeMax bound the cursor's travel along the hit normal, divided by player
        /// scale. With the defaults, pushing more than 0.1 into the surface or pulling more than
        /// 0.02 away from it ends the snap.
        /// </summary>
        static ConfigFloat configSnapRangeMin = Config.RegisterFloat("Feature.SurfaceSnap.RangeMin", -.1f, float.NegativeInfinity, float.PositiveInfinity, "");
        static ConfigFloat configSnapRangeMax = Config.RegisterFloat("Feature.SurfaceSnap.RangeMax", .02f, float.NegativeInfinity, float.PositiveInfinity, "");
        /// <summary>
        /// Nudges the ray start just outside the bounds face so the object's own collider is not
        /// hit at distance zero. The nudge is multiplied by the unnormalized TransformVector
        /// result, so it grows with the object's scale on that axis.
        /// </summary>
        const float rayOriginEpsilon = 1f/1024f;

        public ObjectSurfaceSnapperAlt(Transform obj) {
            this.objToSnap = obj;
            snapState = SnapState.Casting;
        }

        public bool Update(
            Bounds localBounds,  // local bounds of the snapped object
            Vector3 cursor,  // current input position from cursor
            float playerScale,
            Vector3 velocity,  // cursor dev velocity
            LayerMask castMask,
            ref TRS newTransform
        ) {
            switch (snapState) {
                case SnapState.Casting:
                    return CastSnapRay(castMask, localBounds, velocity, cursor, playerScale, ref newTransform);
                case SnapState.SnappedActive:
                    SnappedToSurfaceActive(localBounds, cursor, playerScale, ref newTransform);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Returns the signed unit axis of the largest velocity component; ties keep the earlier
        /// axis because the comparisons are strict. For example, (0.2, -0.5, 0.1) gives -up.
        /// </summary>
        static Vector3 GetLocalCastDir(Vector3 localVelocity) {
            float m0 = Mathf.Abs(localVelocity.x);
            Vector3 castDir = Vector3.right*Mathf.Sign(localVelocity.x);
            float m1 = Mathf.Abs(localVelocity.y);
            if (m0 < m1) {
                m0 = m1;
                castDir = Vector3.up*Mathf.Sign(localVelocity.y);
            }
            float m2 = Mathf.Abs(localVelocity.z);
            if (m0 < m2) {
                m0 = m2;
                castDir = Vector3.forward*Mathf.Sign(localVelocity.z);
            }
            return castDir;
        }

        bool CastSnapRay(LayerMask castMask, Bounds localBounds, Vector3 velocity, Vector3 cursor, float playerScale, ref TRS newTransform) {
            var threshold = configSnapVelocityThreshold.Value;
            if (velocity.sqrMagnitude < threshold*threshold)
                return false;

            Vector3 localVelocity = objToSnap.InverseTransformDirection(velocity);
            Vector3 localCastDir = GetLocalCastDir(localVelocity);
            Vector3 extents = localBounds.extents;
            // The offset from the bounds center to the center of the chosen face. For extents
            // (0.5, 1, 0.25) and a direction of -up, it is (0, -1, 0).
            Vector3 localOrigin = Vector3.Scale(localBounds.extents, localCastDir);
            // The ray length is half the mean extent times the x lossy scale. For extents (0.5, 1,
            // 0.25) at scale 2, the mean extent is 1.167 and the ray reaches 0.583.
            float scaleAverage = (extents.x + extents.y + extents.z) * objToSnap.lossyScale.x / 3;

            Ray localRay = new Ray(localBounds.center + localOrigin, localCastDir);
            Vector3 ray0Dir = objToSnap.TransformVector(localCastDir);
            Ray ray0 = new Ray(objToSnap.TransformPoint(localRay.origin) + ray0Dir*rayOriginEpsilon, ray0Dir);

            // On a hit, hitInfo keeps the point and normal that later constraint passes reuse
            // until the state returns to Casting.
            if (Raycast.RaycastNearest(ray0, scaleAverage / 2, castMask, QueryTriggerInteraction.Ignore, Wildspace.RaycastMask.SurfaceSnapping, out hitInfo, out hitCollider)) {
                SnapToSurface(localRay, cursor, ref newTransform);
                return true;
            }
            return false;
        }

        void SnapToSurface(Ray localRay, Vector3 cursorPos, ref TRS newTransform) {
            this.localSnapRay = localRay;
            this.startSnapPos = newTransform.translation;
            this.startCursorPos = cursorPos;
            ApplySnapConstraint(ref newTransform);
            snapState = SnapState.SnappedActive;
        }

        /// <summary>
        /// Works in the parent's local space, the space newTransform is in, so objToSnap must have
        /// a parent. The rotation turns the cast face's outward direction onto the reversed surface
        /// normal, so the face points into the surface. The position then drops the translation's
        /// offset along the normal and shifts by the rotated, scaled face offset, so the face
        /// center lands on the surface plane.
        /// </summary>
        void ApplySnapConstraint(ref TRS newTransform) {
            // surface normal into localSpace
            Vector3 localUp = objToSnap.parent.InverseTransformDirection(hitInfo.normal);
            // surface point into localSpace
            Vector3 surfaceLocalPoint = objToSnap.parent.InverseTransformPoint(hitInfo.point);
            Vector3 surfaceLocalScale = objToSnap.parent.lossyScale;

            Vector3 localTargetDir = -(newTransform.rotation * localSnapRay.direction);
            Quaternion snapRotation = Quaternion.FromToRotation(localTargetDir, localUp); 

            newTransform.rotation = snapRotation * newTransform.rotation;

            // Example: surface point at the origin, up (0,1,0), translation (2,3,1), face offset
            // (0,-1,0), unit scale and no rotation. The projection gives (2,0,1), and subtracting
            // the offset gives (2,1,1), which puts the bottom face at y=0.
            Vector3 resultPos = surfaceLocalPoint + Vector3.ProjectOnPlane(newTransform.translation - surfaceLocalPoint, localUp) - (newTransform.rotation * (Vector3.Scale(localSnapRay.origin, newTransform.scale)));
            newTransform.translation = resultPos;
        }

        void SnappedToSurfaceActive(Bounds localBounds, Vector3 cursor, float playerScale, ref TRS newTransform) {
            Vector3 localOrigin = localBounds.extents;
            // Both the cursor positions and the hit normal are in world space. Dividing by player
            // scale makes the range scale-independent: a cursor movement of 0.06 at playerScale 2
            // gives 0.03, which exceeds the 0.02 maximum.
            float cursorScaleToOrigin = Vector3.Dot(cursor - startCursorPos, hitInfo.normal) / playerScale;
            if (cursorScaleToOrigin > configSnapRangeMax.Value || cursorScaleToOrigin < configSnapRangeMin.Value) {
                // The transform is left unconstrained on this call; the next Update casts again.
                snapState = SnapState.Casting;
                return;
            }

            ApplySnapConstraint(ref newTransform);
        }
    }
}
