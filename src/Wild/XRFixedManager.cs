using UnityEngine;
using Unity.XR.Oculus;
using System;
using Object = UnityEngine.Object;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Wild
{
	class FixedXRManager : XRManager
	{
#pragma warning disable CA2213
		readonly WildspaceController.PlatformMode fixedPlatformMode;
		protected readonly PlayerController.Presence fixedPresence;
#pragma warning restore CA2213
		public FixedXRManager(WildspaceController.PlatformMode platformMode, PlayerController.Presence presence)
		{
			fixedPlatformMode = platformMode;
			fixedPresence = presence;
		}

		public override WildspaceController.PlatformMode platformMode => fixedPlatformMode;
		public override WildspaceController.VRHardwareType vrHardwareType =>  WildspaceController.VRHardwareType.NONE;
		public override Display hmdDev => null;
		public override ControllerAxis primaryAxis => ControllerAxis.None;
		
		public override void Init() {
			base.Init();
			SetPresence(fixedPresence);
		}

		public override void Update()
		{
		}
		
		protected override bool CanUpdatePresence(PlayerController.Presence presence) => presence == fixedPresence;
	}
}
