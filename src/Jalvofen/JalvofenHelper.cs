/*
 * Small static helpers for Unity code: power-of-two rounding, 2D segment crossing, mesh bounds
 * gathered into one transform's space, one-frame collider toggling as a coroutine, grid index to
 * coordinates, rotation about a pivot and random vectors. The methods are independent of each
 * other, except that GetLocalBounds grows its box through EncapsulateFromOtherAxis.
 */
using System.Collections;
using UnityEngine;

namespace Jalvofen
{
	public static class JalvofenHelper
	{
		public static int RoundToNextPOT(int value)
		{
			// Smallest power of two not below value, found by doubling from 1: 5 gives 8, 8 stays
			// 8, and any value of 1 or less gives 1.
			int pot = 1;
			while (pot < value)
				pot <<= 1;
			return pot;
		}

		// Whether the segments p1-p2 and p3-p4 cross; if so, intersection is where.
		public static bool LineIntersection(Vector2 p1, Vector2 p2, Vector2 p3, Vector2 p4, ref Vector2 intersection)
		{
			Vector2 a = p2 - p1, b = p3 - p4, c = p1 - p3;
			// Zero when the segments are parallel or one has no length; collinear overlapping
			// segments are also reported as not crossing.
			float denominator = a.y * b.x - a.x * b.y;
			if (denominator == 0)
				return false;
			// alpha is the fraction along p1-p2 and beta the fraction along p3-p4; both must lie
			// in [0,1]. For p1=(0,0), p2=(2,0), p3=(1,-1), p4=(1,1): denominator 4, alpha 0.5,
			// beta 0.5, intersection (1,0).
			float alpha = (b.y * c.x - b.x * c.y) / denominator;
			float beta = (a.x * c.y - a.y * c.x) / denominator;
			if (alpha < 0 || alpha > 1 || beta < 0 || beta > 1)
				return false;
			intersection = p1 + alpha * a;
			return true;
		}

		// Bounds of the meshes under t, in t's own space.
		public static Bounds GetLocalBounds(Transform t)
		{
			Bounds bounds = new Bounds();
			bool first = true;
			foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>())
			{
				Mesh mesh = mf.sharedMesh;
				if (mesh == null)
					continue;
				// The box starts as a point at the first mesh's center so the default box at t's
				// origin is not swept in; with no meshes the default empty Bounds is returned.
				if (first)
					bounds = new Bounds(t.InverseTransformPoint(mf.transform.TransformPoint(mesh.bounds.center)), Vector3.zero);
				first = false;
				EncapsulateFromOtherAxis(ref bounds, t, mf.transform, mesh.bounds);
			}
			return bounds;
		}

		// Grows bounds (in axis' space) by otherBounds (in other's space).
		public static void EncapsulateFromOtherAxis(ref Bounds bounds, Transform axis, Transform other, Bounds otherBounds)
		{
			Vector3 min = otherBounds.min, max = otherBounds.max;
			for (int i = 0; i < 8; i++)
			{
				// Bits 0, 1 and 2 of i pick min or max on x, y and z, giving the eight corners;
				// transforming corners keeps rotated or scaled boxes fully covered.
				Vector3 corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
				bounds.Encapsulate(axis.InverseTransformPoint(other.TransformPoint(corner)));
			}
		}

		public static Vector3 Abs(Vector3 v)
		{
			return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
		}

		// Switches the colliders of a collider or rigidbody off for a frame so that physics takes them up anew.
		public static IEnumerator ForceCollisionRecalculate(Component body)
		{
			if (body == null)
				yield break;
			// A Collider passed in is toggled alone; any other component toggles every collider
			// under it.
			Collider[] colliders = body is Collider c ? new[] { c } : body.GetComponentsInChildren<Collider>();
			foreach (Collider collider in colliders)
				collider.enabled = false;
			yield return null;
			// Colliders destroyed during the skipped frame compare equal to null and are passed
			// over.
			foreach (Collider collider in colliders)
				if (collider != null)
					collider.enabled = true;
		}

		public static Vector2Int LinearToVectorCoordinate(int index, int width)
		{
			// Row-major: index 7 with width 3 gives (1, 2); a width of 0 throws
			// DivideByZeroException.
			return new Vector2Int(index % width, index / width);
		}

		public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Quaternion rotation)
		{
			return rotation * (point - pivot) + pivot;
		}

		public static Vector3 getRandomVector3()
		{
			// Each component is drawn on its own from [-1, 1], so the length varies and is not
			// normalized.
			return new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f));
		}
	}
}
