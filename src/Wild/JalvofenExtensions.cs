using UnityEngine;

namespace Wild
{
	// Jalvofen's extensions; in Wild, where their callers find them.
	public static class JalvofenExtensions
	{
		public static void SetLayerRecursively(this GameObject gameObject, int layer)
		{
			gameObject.transform.SetLayerRecursively(layer);
		}

		public static void SetLayerRecursively(this Transform transform, int layer)
		{
			transform.gameObject.layer = layer;
			// Recurses once per hierarchy level, so every descendant gets the layer.
			foreach (Transform child in transform)
				child.SetLayerRecursively(layer);
		}

		// Whether two rotations turn things the same way (q and -q do).
		public static bool IsRotationEquivalent(this Quaternion a, Quaternion b)
		{
			// The absolute value makes q and -q match. For example, a dot of -1 passes the 1e-6
			// tolerance.
			return Mathf.Abs(Quaternion.Dot(a, b)) >= 1f - 1e-6f;
		}
	}
}
