/*
 * Reads controller state through Unity's XR feature usages, like its base class, except that grip
 * comes from the grip button and not the analog grip axis. Each feature read successfully adds its
 * flag to the result.
 */
using Port;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;

namespace Wild
{
    internal class PXR_XRInputVRInputController : XRInputVRController
    {
        public PXR_XRInputVRInputController(InputDevice inputDevice) : base(inputDevice)
        {
        }

        public override XRInputDevice.VRControllerInputs GetControllerState(out XRInputDevice.VRControllerState state)
        {
            if (!inputDevice.isValid)
            {
                state = new XRInputDevice.VRControllerState();
                return XRInputDevice.VRControllerInputs.None;
            }
            int validInputs = 0;
            validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.primary2DAxis, out state.primaryAxis)
                ? (int) XRInputDevice.VRControllerInputs.PrimaryAxis
                : 0;
            validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.primary2DAxisClick, out state.primaryAxisButton)
                ? (int) XRInputDevice.VRControllerInputs.PrimaryAxisButton
                : 0;
            // If the grip button cannot be read, buttonState is false, so gripAxis is 0 and the
            // GripAxis flag is left out.
            validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.gripButton, out bool buttonState)
                ? (int) XRInputDevice.VRControllerInputs.GripAxis
                : 0;
            state.gripAxis = buttonState ? 1 : 0;
            validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.trigger, out state.triggerAxis)
                ? (int) XRInputDevice.VRControllerInputs.TriggerAxis
                : 0;
            validInputs |= inputDevice.TryGetFeatureValue(CommonUsages.menuButton, out state.menuButton)
                ? (int) XRInputDevice.VRControllerInputs.MenuButton
                : 0;
            return (XRInputDevice.VRControllerInputs) validInputs;
        }
    }
}
