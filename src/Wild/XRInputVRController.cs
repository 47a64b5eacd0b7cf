/*
 * Base controller reader that queries a Unity XR input device through common feature usages;
 * device-specific readers override GetControllerState.
 */
using Port;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;

namespace Wild
{
    internal class XRInputVRController
    {
        protected readonly InputDevice inputDevice;
        
        public XRInputVRController(InputDevice inputDevice)
        {
            this.inputDevice = inputDevice;
        }

        /// <summary>
        /// Returns a flag for each feature read successfully, so callers can ignore fields the
        /// device does not supply. An invalid device gives a default state and None. Grip here is
        /// the analog grip value, not a button, so it can fall anywhere between fully released and
        /// fully pressed.
        /// </summary>
        public virtual XRInputDevice.VRControllerInputs GetControllerState(out XRInputDevice.VRControllerState state)
        {
            if (!inputDevice.isValid)
            {
                state = new XRInputDevice.VRControllerState();
                return XRInputDevice.VRControllerInputs.None;
            }
            else
            {
                int validInputs = 0;
                validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.primary2DAxis, out state.primaryAxis) ? (int)XRInputDevice.VRControllerInputs.PrimaryAxis : 0;
                validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out state.primaryAxisButton) ? (int)XRInputDevice.VRControllerInputs.PrimaryAxisButton : 0;
                validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.grip, out state.gripAxis) ? (int)XRInputDevice.VRControllerInputs.GripAxis : 0;
                validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.trigger, out state.triggerAxis) ? (int)XRInputDevice.VRControllerInputs.TriggerAxis : 0;
                validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.menuButton, out state.menuButton) ? (int)XRInputDevice.VRControllerInputs.MenuButton : 0;
                return (XRInputDevice.VRControllerInputs)validInputs;
            }
        }
    }
}
