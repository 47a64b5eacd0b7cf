using UnityEngine;
using UnityEngine.XR;
//using Wild.LowLevel;

namespace Wild {
	static class XRDevice {
		public static bool isPresent{
			get { 
				return XRInit.initialized; 
			} 
		}

		public static string model {
			get { 
            // we're just naming it based off the currently connect device, not where it is connected
            InputDevice inputDevice = InputDevices.GetDeviceAtXRNode(XRNode.Head);
            if (!inputDevice.isValid)
	            return "";
            return inputDevice.name;
			} 
		}
	}
}
