using UnityEngine;

namespace Jalvofen
{
	// Makes its object follow a target's position, rotation and scale, at once or easing out.
	public class FollowTransform : MonoBehaviour
	{
		public enum FollowMode { INSTANT, EASE_OUT }

		public FollowMode followMode = FollowMode.INSTANT;
		public Transform target;
		public bool followPosition = true;
		public bool followRotation = true;
		public bool followScale = false;
		public bool globalScale = false;
		public float lerpMod = 10;

		/// <summary>
		/// Runs after every Update, so it follows the target's position for this frame.
		/// </summary>
		void LateUpdate()
		{
			if (target == null)
				return;
			// EASE_OUT covers a share of the remaining gap each frame. At 60 fps with lerpMod 10,
			// t is about 0.17. Clamping keeps a long frame from overshooting.
			float t = followMode == FollowMode.EASE_OUT ? Mathf.Clamp01(Time.deltaTime * lerpMod) : 1f;
			if (followPosition)
				transform.position = Vector3.Lerp(transform.position, target.position, t);
			if (followRotation)
				transform.rotation = Quaternion.Slerp(transform.rotation, target.rotation, t);
			if (followScale)
				transform.localScale = Vector3.Lerp(transform.localScale, globalScale ? LocalScaleFor(target.lossyScale) : target.localScale, t);
		}

		// the local scale that gives this object the given world scale
		Vector3 LocalScaleFor(Vector3 lossy)
		{
			if (transform.parent == null)
				return lossy;
			Vector3 p = transform.parent.lossyScale;
			// A zero parent axis yields 0 instead of dividing by zero. For example, world 2 under
			// parent 4 gives 0.5.
			return new Vector3(p.x != 0 ? lossy.x / p.x : 0, p.y != 0 ? lossy.y / p.y : 0, p.z != 0 ? lossy.z / p.z : 0);
		}
	}
}
