/*
 * Drives the player's main camera from a head-tracked device and keeps its render settings.
 * SetCameraMode picks stereo output and tracking style per presence, and with Manual tracking
 * SetDevice writes each device pose onto vrCamera's transform. The OverrideCam setter disables
 * vrCamera so an override camera renders in its place, and the active flag follows whichever of
 * the two is current. Init registers for render pipeline callbacks, so around each vrCamera render
 * the shadow distance is swapped in and back and a head view matrix is published to shaders.
 * OnDestroy unregisters those callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Wild.Unity;
using static Wild.Unity.RenderPipelineCamera;

// Manage the hardware camera/screen (e.g. head or TV).

namespace Wild
{
	public class HeadController : DeviceController, IServiceComponent, IPipelineCameraCallbackReceiver
	{
		private static ConfigFloat configNearClip = Config.RegisterFloat("Config.Camera.NearClip", 0.01f, 0.01f, 1.0f, "Near clip distance for the camera");
		private static ConfigFloat configWorkshopFarClip = Config.RegisterFloat("Config.Camera.WorkshopNearClip", 50.0f, 10.0f, float.PositiveInfinity, "Far clip distance in the workshop");
		private static ConfigFloat configImmersiveFarClip = Config.RegisterFloat("Config.Camera.ImmersiveFarClip", 500.0f, 10.0f, float.PositiveInfinity, "Far clip distance in immersive mode");

		public event Action<HeadController> OnCullingMaskChanged;
		public event Action<HeadController, Material> OnSkyBoxChanged;
		public Material SkyboxMaterial => skybox?.material;

		public Camera vrCamera;
		private UniversalAdditionalCameraData universalCameraData;
		private Skybox skybox;
		public bool keepSkybox = false;
		/// <summary>
		/// Applied only while this camera renders: OnPreCull saves the global value in
		/// savedShadowDistance and swaps this one in, and OnPostRender restores it.
		/// </summary>
		private float shadowDistance;
		private float savedShadowDistance;
		public float defaultHeadHeight = 1.5f;
		/// <summary>
		/// Stays Automatic until SetCameraMode runs; Manual makes SetDevice copy the device pose
		/// onto vrCamera's local transform.
		/// </summary>
		private TrackingStyle trackingStyle;
		private Camera overrideCam;
		/// <summary>
		/// Remembers the last requested active state so a newly set or cleared override camera is
		/// enabled to match.
		/// </summary>
		private bool cameraActive = false;

		public TR localTransform = TR.identity;
		public readonly ICollection<Grabbable> enteredGrabbables = new HashSet<Grabbable>();

		[Flags]
		public enum AlternateCameraFlags
		{
			MatchPostProcessing = 1 << 0,
		}

		private enum TrackingStyle
		{
			Automatic,
			Manual,
		}

		private class AlternateCameraEntry
		{
			public UniversalAdditionalCameraData cameraData;
			public AlternateCameraFlags flags;
		}

		/// <summary>
		/// Created on the first AddAlternateCamera; null means none have been added.
		/// </summary>
		private Dictionary<Camera, AlternateCameraEntry> alternateCameras = null;

		public Camera OverrideCam
		{
			// The previous override is disabled only when it differs from the new one, so
			// assigning the same camera again leaves it running. A new override takes vrCamera's
			// clip planes and field of view, and null hands rendering back to vrCamera.
			set
			{
				if (overrideCam && overrideCam != value)
				{
					overrideCam.enabled = false;
				}
				if (value)
				{
					vrCamera.enabled = false;
					value.enabled = cameraActive;
					value.nearClipPlane = vrCamera.nearClipPlane;
					value.farClipPlane = vrCamera.farClipPlane;
					value.fieldOfView = vrCamera.fieldOfView;
				}
				else
				{
					vrCamera.enabled = cameraActive;
				}
				overrideCam = value;
			}
		}

		/// <summary>
		/// Deactivating turns off both cameras, but activating enables only the override when one
		/// is set, because the OverrideCam setter has already disabled vrCamera.
		/// </summary>
		private void SetCameraActive(bool active)
		{
			if (active)
			{
				if (overrideCam)
				{
					overrideCam.enabled = true;
				}
				else
				{
					vrCamera.enabled = true;
				}
			}
			else
			{
				if (overrideCam)
				{
					overrideCam.enabled = false;
				}
				vrCamera.enabled = false;
			}
			cameraActive = active;
		}

		public bool Present => device != null && device.online;
		public bool Active { set { SetCameraActive(value); } }

		/// <summary>
		/// vrCamera must be assigned before Awake; the Skybox may be absent, which SetSkybox checks
		/// for.
		/// </summary>
		private void Awake()
		{
			deviceType = VR.DeviceType.Head;

			skybox = vrCamera.GetComponent<Skybox>();
			universalCameraData = vrCamera.GetUniversalAdditionalCameraData();
			universalCameraData.renderPostProcessing = true;
		}

		public override void Init(PlayerController pc)
		{
			base.Init(pc);
			vrCamera.stereoTargetEye = StereoTargetEyeMask.None;
			transform.localPosition = new Vector3(0f, defaultHeadHeight, 0f);
			GetComponent<TriggerController>().Init(pc, this);
			// Pairs with the unregister in OnDestroy; without it the pre- and post-render hooks
			// below never run.
			RenderPipelineCamera.RegisterCameraCallbackReceiver(vrCamera, this);
		}

		protected override void OnDestroy()
		{
			RenderPipelineCamera.UnregisterCameraCallbackReceiver(vrCamera, this);
			base.OnDestroy();
		}

		public override void SetDevice(ITrackedDevice device)
		{
			// device must be non-null, since its pose is read straight away.
			this.device = device;
			localTransform = new TR(device.position, device.rotation);
			if (trackingStyle == TrackingStyle.Manual)
			{
				vrCamera.transform.localPosition = device.position;
				vrCamera.transform.localRotation = device.rotation;
			}
			if (room)
			{
				room.OnNewHeadTransform();
			}
		}

		public void SetCameraMode(PlayerController.Presence presence)
		{
			switch (presence)
			{
				case PlayerController.Presence.VR:
					// In VR the tracked pose goes on vrCamera's transform, so this transform
					// returns to the origin.
					transform.localPosition = Vector3.zero;
					transform.localRotation = Quaternion.identity;
					vrCamera.stereoTargetEye = StereoTargetEyeMask.Both;
					trackingStyle = TrackingStyle.Manual;
					break;
				case PlayerController.Presence.Desktop:
					{
						// Desktop keeps this transform's horizontal position and rotation and
						// moves them onto the camera at defaultHeadHeight.
						Vector3 pos = transform.localPosition;
						Quaternion rot = transform.localRotation;

						vrCamera.stereoTargetEye = StereoTargetEyeMask.None;
						vrCamera.fieldOfView = 60f;
						vrCamera.transform.localPosition = new Vector3(pos.x, defaultHeadHeight, pos.z);
						vrCamera.transform.localRotation = rot;

						trackingStyle = TrackingStyle.Manual;
					}
					break;
				case PlayerController.Presence.AR:
					vrCamera.stereoTargetEye = StereoTargetEyeMask.None;
					trackingStyle = TrackingStyle.Automatic;
					break;
			}
			vrCamera.ResetAspect();

			// immersed holds inWorkshop and is negated: in the workshop UpdateClipPlanes gets
			// false and uses the workshop far clip, outside it gets true and uses the immersive
			// far clip, and with no room the workshop far clip is used.
			bool immersed = room ? room.inWorkshop : true;
			UpdateClipPlanes(!immersed);
		}

		private void UpdateClipPlanes(bool immersed)
		{
			vrCamera.nearClipPlane = configNearClip.Value;
			vrCamera.farClipPlane = immersed ? configImmersiveFarClip.Value : configWorkshopFarClip.Value;
			if (overrideCam)
			{
				overrideCam.farClipPlane = vrCamera.farClipPlane;
				overrideCam.nearClipPlane = vrCamera.nearClipPlane;
			}
		}

		protected override void SpaceJumped()
		{
			// Needs room to be set, since it reads the room's spaceId.
			port.msg.Send("ws_SpJH_", room.spaceId);
		}

		public void SetCameraClipping(bool immersed)
		{
			// Needs room to be set: outside the workshop the immersive far clip is used, inside it
			// the workshop far clip.
			UpdateClipPlanes(!room.inWorkshop);
		}

		/// <summary>
		/// Picks renderer index 1 from the pipeline's renderer list when enabled and index 0
		/// otherwise.
		/// </summary>
		private static void EnableSSAO(UniversalAdditionalCameraData camData, bool enable)
		{
			if (enable)
			{
				camData.SetRenderer(1);
			}
			else
			{
				camData.SetRenderer(0);
			}
		}

		public void UpdateEffects(bool immersed)
		{
			EnableSSAO(universalCameraData, immersed);
			if (alternateCameras != null)
			{
				foreach (var p in alternateCameras)
				{
					var entry = p.Value;
					if (entry.flags.HasFlag(AlternateCameraFlags.MatchPostProcessing))
					{
						EnableSSAO(entry.cameraData, immersed);
					}
				}
			}
		}

		public void SetSkybox(Material skyboxMaterial)
		{
			// Does nothing without a Skybox or with keepSkybox set, and the event fires only on an
			// actual material change.
			if (!skybox || keepSkybox) return;
			if (skybox.material != skyboxMaterial)
			{
				skybox.material = skyboxMaterial;
				OnSkyBoxChanged?.Invoke(this, skyboxMaterial);
			}
		}

		public void SetFog(bool fogEnabled, Color fogColor, float fogDensity)
		{
			// RenderSettings is global, so this affects every camera and not only vrCamera.
			RenderSettings.fog = fogEnabled;
			RenderSettings.fogColor = fogColor;
			RenderSettings.fogDensity = fogDensity;
		}

		public void SetShadowDistance(float distance)
		{
			shadowDistance = distance;
		}

		public void SetCullingMask(int cullingMask)
		{
			if (vrCamera.cullingMask != cullingMask)
			{
				// Setting the same mask twice raises no event.
				vrCamera.cullingMask = cullingMask;
				OnCullingMaskChanged?.Invoke(this);
			}
		}

		public void OnPreCull()
		{
			savedShadowDistance = RenderPipelineQualitySettings.shadowDistance;
			RenderPipelineQualitySettings.shadowDistance = shadowDistance;
		}

		public void OnPreRender()
		{
			// Builds the world-to-head matrix from this component's transform, not vrCamera's. For
			// a head at (0, 1.5, 0) with no rotation the translation is (0, -1.5, 0), which takes
			// the head to the origin.
			var invRot = Quaternion.Inverse(transform.rotation);
			var invPos = -(invRot * transform.position);
			Shader.SetGlobalMatrix("_HeadViewMatrix", Matrix4x4.TRS(invPos, invRot, Vector3.one));
		}

		public void OnPostRender()
		{
			RenderPipelineQualitySettings.shadowDistance = savedShadowDistance;
		}

		void IPipelineCameraCallbackReceiver.OnPipelineCameraPreRender()
		{
			// The shadow distance swapped in here is restored in OnPipelineCameraPostRender; if
			// that call is skipped, the override stays in the global setting for other cameras.
			OnPreCull();
			OnPreRender();
		}

		void IPipelineCameraCallbackReceiver.OnPipelineCameraPostRender()
		{
			OnPostRender();
		}

		public void OnTriggerEnter(Collider other)
		{
			// Colliders under a Rigidbody resolve to the Rigidbody's object, so a Grabbable with
			// several colliders is stored once.
			var go = other.attachedRigidbody == null ? other.gameObject : other.attachedRigidbody.gameObject;
			var grabbable = go?.GetComponent<Grabbable>();
			if (grabbable)
			{
				enteredGrabbables.Add(grabbable);
			}
		}

		public void OnTriggerExit(Collider other)
		{
			var go = other.attachedRigidbody == null ? other.gameObject : other.attachedRigidbody.gameObject;
			var grabbable = go?.GetComponent<Grabbable>();
			if (grabbable)
			{
				enteredGrabbables.Remove(grabbable);
			}
		}

		public void AddAlternateCamera(Camera cam, AlternateCameraFlags flags)
		{
			if (alternateCameras == null)
			{
				alternateCameras = new Dictionary<Camera, AlternateCameraEntry>(4);
			}
			if (alternateCameras.TryGetValue(cam, out var entry))
			{
				// A duplicate is rejected and keeps the first entry's flags.
				Debug.LogError("Alternate camera already registered");
				return;
			}
			entry = alternateCameras[cam] = new AlternateCameraEntry()
			{
				cameraData = cam.GetUniversalAdditionalCameraData(),
				flags = flags,
			};
			// Post-processing settings are copied once here, and the renderer is chosen now only
			// when a room exists; after that only UpdateEffects changes the renderer.
			if (flags.HasFlag(AlternateCameraFlags.MatchPostProcessing))
			{
				var cameraData = entry.cameraData;
				cameraData.renderPortals = universalCameraData.renderPortals;
				cameraData.renderPostProcessing = universalCameraData.renderPostProcessing;
				cameraData.volumeLayerMask = universalCameraData.volumeLayerMask;
				if (room)
				{
					EnableSSAO(cameraData, !room.inWorkshop);
				}
			}
		}

		public void RemoveAlternateCamera(Camera cam)
		{
			if (alternateCameras == null) return;
			alternateCameras.Remove(cam);
		}
	}
}
