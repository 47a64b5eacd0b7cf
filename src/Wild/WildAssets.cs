/*
 * Shared project asset that holds references used across the app, created from the "Wild/Wild
 * Assets" menu and filled in the inspector. It covers prop materials, the fallback user icon,
 * device model templates, VR UI view prefabs, the central menu, avatar prefabs and parts, audio
 * clips, the audio library and the UI style. It has no logic of its own; other code reads its
 * public fields.
 */
using UnityEngine;
//using Wild.Util;
using Wild.Avatars;

namespace Wild
{
	[CreateAssetMenu( menuName = "Wild/Wild Assets" )]
	public class WildAssets : ScriptableObject
	{
		/// <summary>
		/// Four prop material variants; nothing in this class chooses among them.
		/// </summary>
		public Material propOpaque;
		public Material propOpaqueInstanced;
		public Material propCutout;
		public Material propTransparent;

		[Tooltip( "Fallback user icon for when the account doesn't have a user image" )]
		public Texture2D fallbackUserIcon;

		[Tooltip( "Device model templates.  This array corresponds to brilaTo.VR.ControllerModel enum" )]
		public GameObject[] deviceModelTemplates;

		public GameObject uiPanelVC;
		public GameObject uiPanelToolVC;
		public GameObject measureToolSettingsVC;

		[Tooltip( "VR settings UI view prefab" )]
		public GameObject vrSettingsUIViewVC;
		[Tooltip( "VR collaborators UI view prefab" )]
		public GameObject vrCollaboratorsUIViewVC;
		[Tooltip( "VR central menu UI view prefab" )]
		public GameObject vrCentralMenuUIViewVC;
		[Tooltip( "VR grab settings UI view prefab" )]
		public GameObject vrGrabSettingsUIViewVC;
		[Tooltip( "VR paint UI view prefab" )]
		public GameObject vrPaintUIViewVC;
		[Tooltip( "VR sketch UI view prefab" )]
		public GameObject vrSketchUIViewVC;
		[Tooltip( "VR sketch UI view prefab" )]
		public GameObject vrToursUIViewVC;
		[Tooltip( "Central Menu Items" )]
		public CentralMenuItems centralMenuItems;
		[Tooltip( "Prefab spawned for UI prototyping" )]
		public GameObject protoUIViewVC;
		[Tooltip( "Prefab used for the avatar customization VR UI" )]
		public GameObject avatarCustomizationUIViewVC;

		public GameObject PersonVCPrefab;

		public AudioClip[] NotifcationSoundFX;

		public CentralMenuVC centralMenuVC;

		public AudioLibrary audioLibrary;

		[Tooltip( "Legacy avatar prefab" )]
		public GameObject legacyAvatarVC;

		[Tooltip( "Custom avatar prefab" )]
		public GameObject customAvatarVC;
		public PartList customAvatarParts;
		
		public AudioClip testAudioSound;

		public UIStyle UIStyle;
	}
}
