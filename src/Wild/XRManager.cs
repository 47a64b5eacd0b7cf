/*
 * Abstract XR manager. Subclasses report platform, hardware and display, and decide which presence
 * values they accept. The base stores presence and HMD presence and raises an event when either is
 * set. Create returns the plugin manager with presence chosen automatically.
 */
using UnityEngine;
using System;
using UnityEngine.XR;
//using Wild.LowLevel;
using UnityEngine.Experimental.XR;

namespace Wild {
	using Debug = UnityEngine.Debug;

	abstract class XRManager {
		public enum ControllerAxis {
			None,
			Trackpad,
			Thumbstick
		}

		public abstract WildspaceController.VRHardwareType vrHardwareType { get; }
		public abstract WildspaceController.PlatformMode platformMode { get; }
		public abstract Display hmdDev { get; }
		public PlayerController.Presence presence { 
			get; 
			private set;
		}
		/**
		<summary>Current VR ControllerAxis. Do not set this value after calling Init()</summary>
		*/
		public abstract ControllerAxis primaryAxis { get; }

		public event System.Action<PlayerController.Presence> OnPresenceUpdated;

		public bool hmdPresence { get; protected set; }
		public event System.Action<bool> OnHMDPresence;

		public virtual void Init() { }

		/// <summary>
		/// Does nothing when the value is unchanged or the subclass rejects it, so
		/// OnPresenceUpdated fires only on accepted changes.
		/// </summary>
		public void SetPresence(PlayerController.Presence presence) {
			if (presence != this.presence && CanUpdatePresence(presence)) {
				this.presence = presence;
				OnPresenceUpdated?.Invoke(presence);
			}
		}

		protected abstract bool CanUpdatePresence(PlayerController.Presence presence);

		protected XRManager() { }

		public abstract void Update();

		protected ITrackedDevice head;

		public void SetHeadTrackedDevice(ITrackedDevice dev) {
			// Replacing one head with another throws; passing null clears it so that a new head
			// can be set.
			if (dev != null && head != null) { throw new Exception("Head ITrackedDevice has already been set"); }
			head = dev;
		}

		public bool TryGetHeadRelativeEyeTransforms(out TR leftEyeTransform, out TR rightEyeTransform) {
			if (head != null)
				return head.TryGetHeadRelativeEyeTransforms(out leftEyeTransform, out rightEyeTransform);

			// Without a head, both transforms are identity and the call returns false.
			leftEyeTransform = TR.identity;
			rightEyeTransform = TR.identity;
			return false;
		}

		public static XRManager Create() {
			return new XRPluginXRManager(PlayerController.Presence.None);
		}

		protected void SetHMDPresence(bool present) {
			// Unlike SetPresence, this raises OnHMDPresence on every call, whether or not the
			// value changed.
			hmdPresence = present;
			OnHMDPresence?.Invoke(present);
		}
	}

}
