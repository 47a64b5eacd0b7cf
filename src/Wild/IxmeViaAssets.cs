/*
 * Holds XR-specific asset references, created from the "Wild/Wild XR Assets" menu and filled in
 * the inspector. These cover the per-mode skyboxes, the login template, the HUD and per-mode
 * notification prefabs, and the XR tracked-device prefab.
 */
using UnityEngine;

namespace Wild
{
	[CreateAssetMenu( menuName = "Wild/Wild XR Assets" )]
	public class IxmeViaAssets : ScriptableObject
	{
		[Tooltip( "Skybox for workshop mode.  Optional." )]
		public Material workshopSkybox;
		
		[Tooltip( "Skybox for immersive mode.  Optional." )]
		public Material immersiveSykbox;
		
		[Tooltip( "Skybox for VRLogin/Home space.  Optional." )]
		public Material homeSkybox;

		public GameObject loginVCTemplate;

		[Tooltip( "Prefab for the users heads up display.")]
		public GameObject VRHudPrefab;

		/// <summary>
		/// One notification prefab for each display mode.
		/// </summary>
		public GameObject hudVRNotificationPrefab;
		public GameObject hudDesktopNotificationPrefab;
		public GameObject hudARNotificationPrefab;

		[Tooltip( "Prefab instantiated by the DeviceManager when the XR Plugin system is active.  Required for VR builds.")]
		public GameObject xrPluginTrackedDevices;
	}
}
