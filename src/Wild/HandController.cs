/*
 * Chooses the controller model for each hand and initializes two hands with fixed device types.
 * The model comes from the connected headset unless the ModelOverride config is 0 or more, in
 * which case that index is cast to VR.ControllerModel. A detected WMR model falls back to Vive
 * unless the WMR config allows it.
 */
using Port;
using UnityEngine;

namespace Wild {
	public class HandController : DeviceController {
		private static ConfigInt configControllerModelOverride = Config.RegisterInt("Config.HandController.ModelOverride", -1, -1, 3, "Override the controller model - Rift = 0, Vive = 1, WMR = 2");
		private static ConfigBool configControllerModelWMR = Config.RegisterBool("Config.HandController.WMR", false, "If true, allow the WMR controller model");

		public override VR.ControllerModel controllerModel {
			get {
				VR.ControllerModel model = VR.ControllerModelForConnectedHeadset;
				int overrideIndex = configControllerModelOverride.Value;
				if (overrideIndex >= 0) {
					model = (VR.ControllerModel)overrideIndex;
				} else if (model == VR.ControllerModel.WMR && !configControllerModelWMR.Value) {
					model = VR.ControllerModel.Vive;
				}
				return model;
			}
		}

		public void Init(VR.DeviceType type, PlayerController p) {
			// Assigned before base.Init, so it is already set while the base initializes.
			deviceType = type;
			base.Init(p);
		}
	}

public class HandsController : ControllerComponent {
	public HandController hand1, hand2;

	public HandController GetHand(DeviceController device) {
		// Any device type other than Hand1 maps to hand2, and both OtherHand overloads mirror this
		// choice.
		return device.deviceType == VR.DeviceType.Hand1 ? hand1 : hand2;
	}

	public HandController OtherHand(DeviceController device) {
		return device.deviceType == VR.DeviceType.Hand1 ? hand2 : hand1;
	}

	public HandController OtherHand(HandController hand) {
		return hand.deviceType == VR.DeviceType.Hand1 ? hand2 : hand1;
	}

	public override void Init(PlayerController pc) {
		base.Init(pc);
		hand1.Init(VR.DeviceType.Hand1, pc);
		hand2.Init(VR.DeviceType.Hand2, pc);
	}
}
}
