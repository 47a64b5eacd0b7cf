/*
 * Stands in for a tracked device that reports nothing: the two shared hand instances carry only a
 * role, online and validPose stay false until set, rumble does nothing and eye transforms are
 * never available.
 */
using UnityEngine;

namespace Wild
{
	// Dummy tracked device for simulating offline devices
	class DummyVRDevice : ITrackedDevice
	{
		public static DummyVRDevice offlineLeftHand = new DummyVRDevice(VR.Role.LeftHand);
		public static DummyVRDevice offlineRightHand = new DummyVRDevice(VR.Role.RightHand);

		public VR.DeviceType type { get; set; }
		public VR.Role role { get; set; }
		public bool online { get; set; }
		public bool validPose { get; set; }
		public bool ignoreTransform { get; set; }

		public Vector3 position { get; set; }
		public Quaternion rotation { get; set; }
		public Vector3 velocity { get; private set; }
		public Vector3 angularVelocity => Vector3.zero;
		public Vector3 forward => Vector3.forward;

		public void Rumble(float amount = 500.0f) { }

		public DummyVRDevice(VR.Role role)
		{
			this.role = role;
		}

		bool ITrackedDevice.TryGetHeadRelativeEyeTransforms(out TR leftEyeTransform, out TR rightEyeTransform)
		{
			// Out values must be assigned even on failure, so callers have to go by the false
			// result.
			leftEyeTransform = rightEyeTransform = TR.identity;
			return false;
		}
	}
}
