/*
 * XR manager built on Unity's XR input devices. Init chooses VR or no platform depending on
 * whether XR initialized, then sets the starting presence. Each Update re-reads the head device's
 * presence sensor. When presence is not fixed, it switches between VR and Desktop based on that
 * sensor and on head motion. CanUpdatePresence also turns the HMD display on or off to match.
 */
using UnityEngine;
using System;
using UnityEngine.XR;
//using Wild.LowLevel;

namespace Wild {
	using TrackingState = InputTrackingState;

	class XRPluginXRManager : XRManager {
		private const float HEAD_VEL_ACTIVE_THRESHOLD = 0.25f;

		public override WildspaceController.VRHardwareType vrHardwareType => WildspaceController.VRHardwareType.RIFT;

		private WildspaceController.PlatformMode staticPlatformMode;

		public override WildspaceController.PlatformMode platformMode => staticPlatformMode;


		private ControllerAxis deviceControllerAxis = ControllerAxis.None;

		private InputDevice hmdInputDevice;

		private PlayerController.Presence fixedPresence;

		private Display hmdDisplay;
		
		private bool lastHMDPresence = false;

		public override Display hmdDev => hmdDisplay;

		/// <summary>
		/// Always throws NotImplementedException.
		/// </summary>
		public override ControllerAxis primaryAxis {
			// Deprecated
			get { throw new NotImplementedException("This propery is deprecated"); }
		}
		
		/// <summary>
		/// None means presence is decided at runtime, while VR or Desktop pins it; any other value
		/// throws.
		/// </summary>
		public XRPluginXRManager(PlayerController.Presence fixedPresence) {
			switch(fixedPresence) {
				case PlayerController.Presence.None:
				case PlayerController.Presence.VR:
				case PlayerController.Presence.Desktop:
					break;
				default:
					throw new ArgumentException("fixedPresence must be either VR or Desktop");
			}
			this.fixedPresence = fixedPresence;
			
			hmdDisplay = new Display();
		}

		/// <summary>
		/// An invalid device counts as absent. Without a presence sensor, the HMD is assumed worn
		/// unless presence is fixed to Desktop.
		/// </summary>
		private bool ReadPresenceSensor() {
			if (!hmdInputDevice.isValid)
				return false;
			
			if (hmdInputDevice.TryGetFeatureValue(UnityEngine.XR.CommonUsages.userPresence, out bool p))
				return p;
			
			if (fixedPresence == PlayerController.Presence.None || fixedPresence == PlayerController.Presence.VR)
				return true;
			
			return false;
		}

		private void UpdateHMDPresence(bool force = false) {
			var presence = ReadPresenceSensor();
			
			// The event and any presence change happen only when the sensor value changes, unless
			// forced.
			if (force || presence != lastHMDPresence) {
				lastHMDPresence = presence;
				
				SetHMDPresence(presence);

				if (fixedPresence == PlayerController.Presence.None) {
					// Only automatic mode follows the sensor: worn means VR, removed means
					// Desktop.
					SetPresence(presence ? PlayerController.Presence.VR : PlayerController.Presence.Desktop);
				}
			}
		}
		
		private void SetInitialPresence()
		{
			var p = fixedPresence == PlayerController.Presence.None 
				? (ReadPresenceSensor() ? PlayerController.Presence.VR : PlayerController.Presence.Desktop) 
				: fixedPresence;
			SetPresence(p);
		}
		
		public override void Init()
		{
			// Without XR, presence is forced to Desktop, which also stops Update from polling the
			// device.
			if (XRInit.initialized) {
				staticPlatformMode = WildspaceController.PlatformMode.VR;
				hmdInputDevice = InputDevices.GetDeviceAtXRNode(XRNode.Head);
				Debug.Log($"Found valid HMD: name: {hmdInputDevice.name}, manufacturer: {hmdInputDevice.manufacturer}");
			}
			else {
				staticPlatformMode = WildspaceController.PlatformMode.NONE;
				fixedPresence = PlayerController.Presence.Desktop;
			}

			SetInitialPresence();
		}

		private void UpdateHead() {
			if (head == null) { return; }

			// Head speed above 0.25 switches to VR; nothing here switches back, which is left to
			// the sensor reading false.
			if (head.velocity.magnitude > HEAD_VEL_ACTIVE_THRESHOLD) { SetPresence(PlayerController.Presence.VR); }
		}

		public override void Update()
		{
			if (fixedPresence == PlayerController.Presence.None || fixedPresence == PlayerController.Presence.VR) {
				// The head device may only appear after Init, so it is fetched again each Update
				// until it is valid.
				if (!hmdInputDevice.isValid) {
					// Device might not have initialized yet. 
					// We only need to initialize once
					hmdInputDevice = InputDevices.GetDeviceAtXRNode(XRNode.Head);	
				}
				
				UpdateHMDPresence();
			}

			if (fixedPresence == PlayerController.Presence.None) {
				UpdateHead();
			}
		}

		protected override bool CanUpdatePresence(PlayerController.Presence presence) {
			// In fixed mode the display follows the fixed presence, whatever is requested. In
			// automatic mode it follows the request, even one that is then rejected.
			if (fixedPresence != PlayerController.Presence.None) {
				hmdDev.Enabled = fixedPresence == PlayerController.Presence.VR;
				return presence == fixedPresence;
			}
			else {
				hmdDev.Enabled = presence == PlayerController.Presence.VR;
				return presence == PlayerController.Presence.VR || presence == PlayerController.Presence.Desktop;
			}
		}
	}
}
