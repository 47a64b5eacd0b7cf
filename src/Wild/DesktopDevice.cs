/*
 * A mock tracked device whose pose is read from its own GameObject transform, so moving the object
 * in the scene stands in for tracking. Awake puts the object at a default standing pose and marks
 * it online. OnEnable and OnDisable toggle online, and while offline Update returns early, so the
 * last pose and velocity are kept.
 */
using UnityEngine;

namespace Wild
{
	/// <summary>
	/// A mock tracked deivce that operates relative to the camera.
	/// </summary>
	public class DesktopDevice : WildspaceComponent, ITrackedDevice
	{
		#region Properties

		[SerializeField]
		public VR.DeviceType _type;
		public VR.DeviceType type => _type;
		public VR.Role role { get; set; }
		public virtual bool online { get; protected set; }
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
			this.role = VR.Role.None;
			this.online = true;
			this.position = new Vector3(0, 1.5f, 0);
			this.rotation = Quaternion.identity;

			// Writing the default pose back to the transform means the first Update sees zero
			// displacement, unless something moves the object before then.
			transform.localPosition = this.position;
			transform.localRotation = this.rotation;
		}

		public virtual void Update()
		{
			if (!online) return;

			// Calculate device velocity.
			this.velocity += transform.localPosition - this.position;
			// Adding the frame's displacement and halving gives a running average in units per
			// frame; a steady 0.2 move gives 0.1, then 0.15, then 0.175.
			this.velocity /= 2f;

			// Update transform.
			this.position = transform.localPosition;
			this.rotation = transform.localRotation;
			this.forward = transform.forward;
		}

		void OnEnable()
		{
			this.online = true;
		}

		void OnDisable()
		{
			this.online = false;
		}

		#endregion

		#region ITrackedDevice

		public bool TryGetHeadRelativeEyeTransforms(out TR leftEyeTransform, out TR rightEyeTransform)
		{
			leftEyeTransform = rightEyeTransform = TR.identity;
			return false;
		}

		#endregion
	}

}
