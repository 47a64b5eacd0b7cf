/*
 * Camera button view whose id combines the button type's number and its index. Init copies both
 * onto the CameraSwitchable on the same object.
 */
using Port;
using UnityEngine;
using Wild.Native;

namespace Wild
{
	public class CameraSwitchVC : SpaceObjectSwitchVC
	{
		public WildCamera.CameraButtonType buttonType;
		public int index;

		protected override string switchId
		{
			get
			{
				// Example: a button type with value 2 and index 3 gives "2_3".
				return $"{(int) buttonType}_{this.index}";
			}
		}

		public override void Init(Port.Content content, SpaceVC space)
		{
			base.Init(content, space);
			
			// Init codes in CameraVC
        	CameraSwitchable cameraSwitch = gameObject.GetComponent<CameraSwitchable>();
			
			cameraSwitch.index = this.index;
			cameraSwitch.cameraButtonType = this.buttonType;
		}
	}
}
