/*
 * Snaps local positions, bounds, scales and rotations to a grid whose cell size and angle step
 * come from a Port grid via UpdateGrid. The public methods return their input unchanged when
 * snapping is off or the step is zero. Otherwise each axis rounds to the nearest step, and unless
 * a full snap is forced it only moves when it is already within a margin of that step.
 */
using UnityEngine;
using System;
using Port;
using Jalvofen;
using WildMath;


namespace Wild
{
    public class GridController
    {
        public float gridCellSize = 10;
        public float gridAngle = 45f;
        public float angleMargin = 10f;
        private float positionMargin => gridCellSize / 4f;

        public bool snappingEnabled = true;
        /// <summary>
        /// While true it is ORed into alwaysSnap in every public Snap method, so the margins are
        /// skipped and values go straight to the nearest step.
        /// </summary>
        public bool enforceAlwaysSnap = true;

		public bool keepUpright;

		public void Init(SpaceController space)
		{
		}

        /// <summary>
        /// A zero size disables position and scale snapping and a zero rotation disables angle
        /// snapping, through the early returns in the public methods.
        /// </summary>
        public void UpdateGrid(Port.Grid portGrid)
        {
            gridCellSize = portGrid.size;
            gridAngle = portGrid.rotation;
        }

        private struct SnapResult
        {
            public Vector3 pos, offset;
            public SnapResult(Vector3 pos, Vector3 offset)
            {
                this.pos = pos;
                this.offset = offset;
            }
        }

        /// <summary>
        /// Per axis keeps whichever value has the smaller magnitude, sign included, with ties going
        /// to rhs: (3, -1, 2) and (-2, 4, 2) give (-2, -1, 2).
        /// </summary>
        static Vector3 MinAbs(Vector3 lhs, Vector3 rhs)
        {
            return new Vector3(
                Mathf.Abs(lhs.x) < Mathf.Abs(rhs.x) ? lhs.x : rhs.x,
                Mathf.Abs(lhs.y) < Mathf.Abs(rhs.y) ? lhs.y : rhs.y,
                Mathf.Abs(lhs.z) < Mathf.Abs(rhs.z) ? lhs.z : rhs.z
            );
        }
        static Vector3 ZeroAbsGE(Vector3 v, float f)
        {
            return new Vector3(
            Mathf.Abs(v.x) < f ? v.x : 0,
            Mathf.Abs(v.y) < f ? v.y : 0,
            Mathf.Abs(v.z) < f ? v.z : 0);
        }

        /// <summary>
        /// Halves go to the even multiple, so with size 10 the value 25 gives 20 and 35 gives 40; a
        /// zero size yields NaN.
        /// </summary>
        public static Vector3 RoundToGrid(Vector3 localVec, float gridCellSize)
        {
            return new Vector3(
                Mathf.Round(localVec.x / gridCellSize) * gridCellSize,
                Mathf.Round(localVec.y / gridCellSize) * gridCellSize,
                Mathf.Round(localVec.z / gridCellSize) * gridCellSize
            );
        }

        static Vector3 SnapVectorDelta(Vector3 v, float gridCellSize)
        {
            return RoundToGrid(v, gridCellSize) - v;
        }

        /// <summary>
        /// Rounds both corners and keeps the smaller move on each axis, so the face nearest a grid
        /// line lands on it: with size 10, x from 2 to 14 moves by -2, not -4. Unforced, moves of
        /// positionMargin or more are zeroed.
        /// </summary>
        Vector3 SnapBoundsDelta(Bounds bounds, bool alwaysSnap = false)
        {
            Vector3 b_ext = bounds.extents;
            Vector3 b_max = bounds.center + b_ext;
            Vector3 b_min = bounds.center - b_ext;

            Vector3 s_max = RoundToGrid(b_max, gridCellSize);
            Vector3 s_min = RoundToGrid(b_min, gridCellSize);

            Vector3 delta_max = s_max - b_max;
            Vector3 delta_min = s_min - b_min;

            Vector3 offset = MinAbs(delta_max, delta_min);
            if (!alwaysSnap && this.positionMargin <= gridCellSize) {
                offset = ZeroAbsGE(offset, this.positionMargin);
            }

            return offset;
        }

        /// <summary>
        /// Applies the object's own position, rotation and scale to its bounds, so the transformed
        /// box rather than the pivot meets the grid.
        /// </summary>
        Vector3 SnapTransformedBounds(Vector3 position, Quaternion rotation, Vector3 scale, Bounds bounds, bool alwaysSnap = false)
        {
            Matrix4x4 mtx = Matrix4x4.TRS(position, rotation, scale);
            Bounds tbounds = mtx.TransformBounds(bounds);
            return position + this.SnapBoundsDelta(tbounds, alwaysSnap);
        }

        public Vector3 SnapLocalBounds(Vector3 localPosition, Quaternion localRotation, Vector3 localScale, Bounds localBounds, bool alwaysSnap = false)
        {
            if (!this.snappingEnabled || gridCellSize == 0) return localPosition;
            return SnapTransformedBounds(localPosition, localRotation, localScale, localBounds, alwaysSnap || enforceAlwaysSnap);
        }

        /// <summary>
        /// Snaps position minus offset, then adds the offset back: with size 10 and a forced snap,
        /// 17 with offset 2 gives 15, which rounds half to even to 20, then 22.
        /// </summary>
        public Vector3 SnapLocalOffsetInv(Vector3 localPosition, Vector3 localOffset, bool alwaysSnap = false)
        {
            if (!this.snappingEnabled || this.gridCellSize == 0) return localPosition;

            Vector3 snapped;
            snapped = localPosition;
            snapped -= localOffset;
            SnapVector(snapped, out snapped, alwaysSnap || enforceAlwaysSnap);
            snapped += localOffset;
            return snapped;
        }

        public Vector3 SnapLocalScale(Vector3 localScale, bool alwaysSnap = false)
        {
            if (!this.snappingEnabled || this.gridCellSize == 0) return localScale;
            Vector3 snapped;
            snapped = localScale;
            SnapVector(snapped, out snapped, alwaysSnap || enforceAlwaysSnap);

            // Each axis keeps its sign but is at least one cell in size; with size 10 a scale of
            // -23 becomes -20, and one that snapped to 0 becomes +10 because Mathf.Sign(0) is 1.
            snapped.x = Mathf.Sign(snapped.x) * Mathf.Max(this.gridCellSize, Mathf.Abs(snapped.x));
            snapped.y = Mathf.Sign(snapped.y) * Mathf.Max(this.gridCellSize, Mathf.Abs(snapped.y));
            snapped.z = Mathf.Sign(snapped.z) * Mathf.Max(this.gridCellSize, Mathf.Abs(snapped.z));
            return snapped;
        }

        public Quaternion SnapLocalRotation(Quaternion localRotation, bool alwaysSnap = false)
        {
			if (this.keepUpright) {
				Vector3 localUp = localRotation * Vector3.up;
				// The axis is up × localUp, so the angle is negated to turn localUp back onto
				// world up rather than further away.
				Vector3 aa = Vector3.Cross(Vector3.up, localUp);
				float angle = -Mathf.Acos(localUp.y) * Mathf.Rad2Deg; //mathf takes radians
				localRotation = Quaternion.AngleAxis(angle, aa) * localRotation;
			}

            if (!this.snappingEnabled || this.gridAngle == 0) return localRotation;

            Quaternion snapped;
            snapped = localRotation;
            this.SnapRotation(snapped, out snapped, alwaysSnap || enforceAlwaysSnap);
            return snapped;
        }

		/// Given a rotation and position in a local coordinate space (centered around the containing space),
		/// returns the nearest snapped rotation and the associated transformed position
		public TransformSerializer SnapLocal(Quaternion localRotation, Vector3 pos, Vector3 origin, bool alwaysSnap = false)
		{
			TransformSerializer result = new TransformSerializer();
			Quaternion newRotation = SnapLocalRotation(localRotation, alwaysSnap);
			Quaternion delta = newRotation*Quaternion.Inverse(localRotation);
			result.rotation = newRotation;
			result.position = JalvofenHelper.RotatePointAroundPivot(pos, origin, delta);
			return result;				
		}

        /// <summary>
        /// Returns false with the input when the size is not positive. Unforced, with size 10, (12,
        /// 17, 30) gives (10, 17, 30), as 17 is 3 from 20 and the margin is 2.5.
        /// </summary>
        bool SnapVector(Vector3 localVec, out Vector3 result, bool alwaysSnap = false)
        {
            // will snap if grid cell size is greater than 0
            if (this.gridCellSize > 0)
            {
                Vector3 rounded = RoundToGrid(localVec, gridCellSize);
                Vector3 diff3 = localVec - rounded;
                if (alwaysSnap || this.positionMargin > this.gridCellSize)
                {
                    result = rounded;
                    return true;
                }
                rounded.x = ClosePositionMargin(diff3.x) ? rounded.x : localVec.x;
                rounded.y = ClosePositionMargin(diff3.y) ? rounded.y : localVec.y;
                rounded.z = ClosePositionMargin(diff3.z) ? rounded.z : localVec.z;
                result = rounded;
                return true;
            }
            result = localVec;
            return false;
        }

        /// <summary>
        /// Works on Euler angles; unforced, only angles within angleMargin of a step move, unless
        /// the margin exceeds the step. With step 45 and margin 10, 50 goes to 45 but 70 stays.
        /// </summary>
        bool SnapRotation(Quaternion localRotation, out Quaternion result, bool alwaysSnap = false)
        {
            Vector3 localEulerAngles = localRotation.eulerAngles;
            Vector3 rounded = SnapRotation(localEulerAngles, this.gridAngle);
            if (alwaysSnap || this.angleMargin > this.gridAngle)
            {
                result = Quaternion.Euler(rounded);
                return true;
            }
            Vector3 diff = rounded - localEulerAngles;
            rounded.x = CloseAngleMargin(diff.x) ? rounded.x : localEulerAngles.x;
            rounded.y = CloseAngleMargin(diff.y) ? rounded.y : localEulerAngles.y;
            rounded.z = CloseAngleMargin(diff.z) ? rounded.z : localEulerAngles.z;
            result = Quaternion.Euler(rounded);
            return true;
        }

        public static Vector3 SnapRotation(Vector3 localEulerAngles, float gridAngle)
        {
            // Rounding the product to two decimals drops tiny float error; with step 22.5 an angle
            // of 100 gives 4 steps, so 90.
            return new Vector3(
                (float)Math.Round(Math.Round(localEulerAngles.x / gridAngle) * gridAngle, 2),
                (float)Math.Round(Math.Round(localEulerAngles.y / gridAngle) * gridAngle, 2),
                (float)Math.Round(Math.Round(localEulerAngles.z / gridAngle) * gridAngle, 2)
            );
        }

        bool CloseAngleMargin(float diffAngle)
        {
            diffAngle = Mathf.Abs(diffAngle);
            return diffAngle < angleMargin || diffAngle > 360 - angleMargin;
        }

        bool ClosePositionMargin(float diffPos)
        {
            diffPos = Mathf.Abs(diffPos);
            return diffPos < positionMargin;
        }
    }

}
