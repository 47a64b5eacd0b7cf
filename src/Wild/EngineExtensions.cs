/*
 * Small extension methods on engine types: transform pose setters, vector and matrix helpers,
 * alpha compositing, component lookup, sprite creation, an in-place list shuffle and conversions
 * to Port's vector types. Several only forward to WildspaceUtils, JalvofenHelper or PortSdk, so
 * their behavior lives there. The rest compute their result inline and keep no state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
	// Shorthands on the engine's types; in Wild, where their callers find them.
	public static class EngineExtensions
	{
		// The rotation counterparts of TransformPoint/InverseTransformPoint.
		public static Quaternion TransformRotation(this Transform t, Quaternion localRotation) => t.rotation * localRotation;
		/// <summary>
		/// The inverse of TransformRotation: TransformRotation(InverseTransformRotation(q)) gives q
		/// back, because the parent rotation is undone on the left.
		/// </summary>
		public static Quaternion InverseTransformRotation(this Transform t, Quaternion worldRotation) => Quaternion.Inverse(t.rotation) * worldRotation;

		public static void SetLocalTransform(this Transform t, Vector3 position, Quaternion rotation, Vector3 scale)
		{
			t.localPosition = position;
			t.localRotation = rotation;
			t.localScale = scale;
		}
		/// <summary>
		/// Sets position only: rotation becomes identity and scale becomes one, so any earlier
		/// rotation or scale is dropped.
		/// </summary>
		public static void SetLocalTransform(this Transform t, Vector3 position) => t.SetLocalTransform(position, Quaternion.identity, Vector3.one);
		/// <summary>
		/// Copies local values only, so the two transforms match in world space only when they
		/// share a parent.
		/// </summary>
		public static void SetLocalTransform(this Transform t, Transform other) => t.SetLocalTransform(other.localPosition, other.localRotation, other.localScale);
		public static void ResetTransform(this Transform t) => t.SetLocalTransform(Vector3.zero);
		public static void SetPosRot(this Transform t, Vector3 pos, Quaternion rot, bool localSpace = false) => WildspaceUtils.SetPosRot(t, pos, rot, localSpace);

		public static Vector3 Abs(this Vector3 v) => Jalvofen.JalvofenHelper.Abs(v);
		/// <summary>
		/// Mathf.Sign returns 1 for zero, so (0, -2, 3) gives (1, -1, 1) and a component is never
		/// zero.
		/// </summary>
		public static Vector3 Sign(this Vector3 v) => new Vector3(Mathf.Sign(v.x), Mathf.Sign(v.y), Mathf.Sign(v.z));
		public static Vector3 MultiplyBy(this Vector3 a, Vector3 b) => Vector3.Scale(a, b);
		public static Vector3 RotatePointAroundPivot(this Vector3 point, Vector3 pivot, Quaternion rotation) => Jalvofen.JalvofenHelper.RotatePointAroundPivot(point, pivot, rotation);

		// The length of each axis of the matrix.
		public static Vector3 GetSca(this Matrix4x4 m) => new Vector3(((Vector3)m.GetColumn(0)).magnitude, ((Vector3)m.GetColumn(1)).magnitude, ((Vector3)m.GetColumn(2)).magnitude);
		/// <summary>
		/// Matrix4x4 is a struct, so a is a copy; adding into it element by element leaves the
		/// caller's matrix unchanged and returns the sum.
		/// </summary>
		public static Matrix4x4 AddMatrix(this Matrix4x4 a, Matrix4x4 b)
		{
			for (int i = 0; i < 16; i++)
				a[i] += b[i];
			return a;
		}

		// Lays `over` on c by its alpha ("over" compositing).
		public static Color Composite(this Color c, Color over)
		{
			// Worked: opaque red under white at alpha 0.5 gives a = 0.5 + 1 * 0.5 = 1 and rgb =
			// (0.5, 0.5, 0.5) + (0.5, 0, 0) = (1, 0.5, 0.5).
			float a = over.a + c.a * (1f - over.a);
			// When both colors are fully transparent, the division below would be by zero.
			if (a <= 0f)
				return Color.clear;
			Color rgb = (over * over.a + c * (c.a * (1f - over.a))) / a;
			return new Color(rgb.r, rgb.g, rgb.b, a);
		}

		public static T GetOrAddComponent<T>(this GameObject go) where T : Component
		{
			T c = go.GetComponent<T>();
			return c != null ? c : go.AddComponent<T>();
		}

		public static Sprite CreateSprite(this Texture2D texture) => Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));

		// Fisher-Yates, with the engine's random numbers.
		public static void Shuffle<T>(this IList<T> list)
		{
			for (int i = list.Count - 1; i > 0; i--)
			{
				// Random.Range with ints excludes its upper bound, so i + 1 lets element i stay
				// where it is.
				int j = Random.Range(0, i + 1);
				T tmp = list[i];
				list[i] = list[j];
				list[j] = tmp;
			}
		}

		// Between the engine's vectors and Port's (as PortSdk.PortVec).
		public static Port.Vec3 PortVec(this Vector3 v) => PortSdk.PortVec(v);
		public static Port.Vec4 PortVec(this Quaternion q) => PortSdk.PortVec(q);
		public static Vector3 PortVec(this Port.Vec3 v) => PortSdk.PortVec(v);
		public static Quaternion PortVec(this Port.Vec4 v) => PortSdk.PortVec(v);
	}
}
