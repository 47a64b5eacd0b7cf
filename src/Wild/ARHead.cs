/*
 * Reports a headset pose by copying the main camera's local transform each frame, so the headset
 * follows whatever moves that camera. Awake sets a default standing pose and the head role, and
 * Update then overwrites position, rotation and forward. Eye transforms are not provided: callers
 * get identities and false.
 */
using UnityEngine;

namespace Wild
{
	/// <summary>
	/// An augmented reality headset.
	/// </summary>
	public class ARHead : WildspaceComponent, ITrackedDevice
	{
		#region Properties
		public VR.DeviceType type => VR.DeviceType.Head;
		public VR.Role role { get; set; }
		public virtual bool online => true;
		public bool validPose => true;
		public bool ignoreTransform => false;

		public Vector3 position { get; protected set; }
		public Quaternion rotation { get; protected set; }
		public Vector3 velocity { get; private set; }
		public Vector3 angularVelocity { get; private set; }
		public Vector3 forward { get; private set; }


		#endregion
		
		#region Actions
		public void Rumble(float amount = 500f) {}
		#endregion
		
		#region Events
		protected virtual void Awake()
		{
			role = VR.Role.Head;
			position = new Vector3(0, 1.5f, 0);
			rotation = Quaternion.identity;
		}

		public virtual void Update()
		{
			if (!online) return;

			var cam = Camera.main;
			// With no camera tagged main, the pose keeps its last values.
			if (!cam) return;

			var xf = cam.transform;

			// Calculate device velocity.
			this.velocity += xf.localPosition - this.position;
			// Halving after adding the frame's displacement keeps a running average in units per
			// frame. For example, 0 plus a 0.2 move gives 0.1, and another 0.2 move gives 0.15.
			this.velocity /= 2f;

			// Update transform.
			this.position = xf.localPosition;
			this.rotation = xf.localRotation;
			this.forward = xf.forward;
		}
		#endregion
		
		#region ITrackedDevice

		bool ITrackedDevice.TryGetHeadRelativeEyeTransforms(out TR leftEyeTransform, out TR rightEyeTransform)
		{
			leftEyeTransform = rightEyeTransform = TR.identity;
			return false;
		}

		#endregion
	}
}
