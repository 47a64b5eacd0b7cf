using UnityEngine;

namespace Wild
{
	// Turns its object to a rotation over a fixed time (the nav bar's menu button arrow).
	public class TimedLerp_Basic : MonoBehaviour
	{
		public float rotationLengthInSeconds = 0.25f;

		Quaternion from;
		Quaternion to;
		/// <summary>
		/// -1 means no turn is in progress; Update does nothing until rotateTo.
		/// </summary>
		float elapsed = -1;

		public void rotateTo(Quaternion target)
		{
			from = transform.localRotation;
			to = target;
			elapsed = 0;
		}

		void Update()
		{
			if (elapsed < 0) return;
			elapsed += Time.deltaTime;
			// A non-positive length snaps to the target in one frame.
			float t = rotationLengthInSeconds > 0 ? Mathf.Clamp01(elapsed / rotationLengthInSeconds) : 1;
			transform.localRotation = Quaternion.Slerp(from, to, t);
			if (t >= 1) elapsed = -1;
		}
	}
}
