/*
 * Reads a hand controller's state straight from the OpenVR runtime rather than through Unity's
 * feature usages. The constructor maps the Unity device's left or right hand to an OpenVR
 * tracked-device index. It then checks the reported type of each axis slot, prefers a thumbstick
 * over a trackpad as the primary axis, and locates the trigger. GetControllerState polls the raw
 * OpenVR state on each call and translates button bits and axis slots into the shared
 * VRControllerState. It returns flags for the inputs it filled.
 */
using Port;
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;
using Valve.VR;

namespace Wild
{
    internal class OpenVR_XRInputVRController : XRInputVRController
    {
        /// <summary>
        /// Each mask selects one bit of ulButtonPressed. The axis button ids are consecutive, so
        /// shifting the Axis0 mask left by an axis index selects that axis's click bit; for index 2
        /// it is the bit two above Axis0's.
        /// </summary>
        const ulong OpenVRAxis0ButtonMask = 1ul << (int) EVRButtonId.k_EButton_Axis0;
        const ulong OpenVRGripButtonMask = 1ul << (int) EVRButtonId.k_EButton_Grip;
        const ulong OpenVRMenuButtonMask = 1ul << (int) EVRButtonId.k_EButton_ApplicationMenu;

        /// <summary>
        /// Byte size of the raw state struct, computed once and passed to every GetControllerState
        /// call.
        /// </summary>
        static readonly uint controllerStateSize;

        public XRManager.ControllerAxis primaryAxisType { get; private set; }

        uint openVRDeviceIndex;
        int primaryAxisIndex;
        int triggerAxisIndex;

        static OpenVR_XRInputVRController()
        {
            controllerStateSize = (uint)Marshal.SizeOf<VRControllerState_t>();
        }

        public OpenVR_XRInputVRController(InputDevice inputDevice) : base(inputDevice)
        {
            ETrackedControllerRole role;
            var characteristics = inputDevice.characteristics;
            // HasFlag with a combined value requires both HeldInHand and Controller. Anything else
            // throws NotSupportedException, and so does a hand controller with no side.
            if (characteristics.HasFlag(InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Controller))
            {
                if (characteristics.HasFlag(InputDeviceCharacteristics.Left))
                {
                    role = ETrackedControllerRole.LeftHand;
                }
                else if (characteristics.HasFlag(InputDeviceCharacteristics.Right))
                {
                    role = ETrackedControllerRole.RightHand;
                }
                else
                {
                    throw new NotSupportedException("Unhandled device characteristics: " + characteristics);
                }
            }
            else
            {
                throw new NotSupportedException("Unhandled device characteristics: " + characteristics);
            }

            openVRDeviceIndex = OpenVR.System.GetTrackedDeviceIndexForControllerRole(role);

            var axisTypes = new EVRControllerAxisType[OpenVR.k_unControllerStateAxisCount];
            for (int i = 0; i < OpenVR.k_unControllerStateAxisCount; i++)
            {
                var err = ETrackedPropertyError.TrackedProp_Success;
                // The axis type properties are consecutive, so Axis0's property plus i reads slot
                // i's type. A failed read is stored as None, so that slot is never chosen below.
                int result = OpenVR.System.GetInt32TrackedDeviceProperty(openVRDeviceIndex,
                        (ETrackedDeviceProperty)((int)ETrackedDeviceProperty.Prop_Axis0Type_Int32 + i),
                        ref err);

                axisTypes[i] = (EVRControllerAxisType)(err == ETrackedPropertyError.TrackedProp_Success ? result : (int)EVRControllerAxisType.k_eControllerAxis_None);
            }

            int trackpadAxisIndex = Array.IndexOf(axisTypes, EVRControllerAxisType.k_eControllerAxis_TrackPad);
            int thumbstickAxisIndex = Array.IndexOf(axisTypes, EVRControllerAxisType.k_eControllerAxis_Joystick);
            // A thumbstick wins over a trackpad when both exist; with neither, primaryAxisIndex is
            // -1 and no primary axis is reported.
            if (thumbstickAxisIndex >= 0)
            {
                primaryAxisIndex = thumbstickAxisIndex;
                primaryAxisType = XRManager.ControllerAxis.Thumbstick;
            }
            else if (trackpadAxisIndex >= 0)
            {
                primaryAxisIndex = trackpadAxisIndex;
                primaryAxisType = XRManager.ControllerAxis.Trackpad;
            }
            else
            {
                primaryAxisIndex = -1;
                primaryAxisType = XRManager.ControllerAxis.None;
            }

            // Set to -1 when no slot reports a trigger type.
            triggerAxisIndex = Array.IndexOf(axisTypes, EVRControllerAxisType.k_eControllerAxis_Trigger);
        }

        /// <summary>
        /// Treats rAxis0 as the start of a contiguous run of axis structs, pinned with fixed while
        /// the pointer is in use. An index outside the slot range returns a zeroed axis and does
        /// not read past the struct.
        /// </summary>
        private unsafe VRControllerAxis_t GetControllerAxis(ref VRControllerState_t state, int index)
        {
            if (index >= 0 && index < OpenVR.k_unControllerStateAxisCount)
            {
                fixed (VRControllerAxis_t* rAxis = &state.rAxis0)
                {
                    return rAxis[index];
                }
            }
            else
            {
                return new VRControllerAxis_t()
                {
                    x = 0,
                    y = 0,
                };
            }
        }

        private Vector2 GetVector2Axis(ref VRControllerState_t state, int index)
        {
            var ctlAxis = GetControllerAxis(ref state, index);
            return new Vector2(ctlAxis.x, ctlAxis.y);
        }

        private float GetFloatAxis(ref VRControllerState_t state, int index)
        {
            // Trigger axes carry their value in x only.
            return GetControllerAxis(ref state, index).x;
        }

        public override XRInputDevice.VRControllerInputs GetControllerState(out XRInputDevice.VRControllerState state)
        {
            if (!inputDevice.isValid)
            {
                state = new XRInputDevice.VRControllerState();
                return XRInputDevice.VRControllerInputs.None;
            }

            var openvrState = new VRControllerState_t();
            // A failed poll returns None with a default state, like an invalid device.
            if (!OpenVR.System.GetControllerState(openVRDeviceIndex, ref openvrState, controllerStateSize))
            {
                state = new XRInputDevice.VRControllerState();
                return XRInputDevice.VRControllerInputs.None;
            }

            // Grip and menu come from button bits and are marked valid on every successful poll.
            // Grip is derived from a pressed bit, so it is always exactly 0 or 1.
            XRInputDevice.VRControllerInputs validInputs = XRInputDevice.VRControllerInputs.GripAxis | XRInputDevice.VRControllerInputs.MenuButton;
            state.gripAxis = (openvrState.ulButtonPressed & OpenVRGripButtonMask) != 0 ? 1.0f : 0.0f;
            state.menuButton = (openvrState.ulButtonPressed & OpenVRMenuButtonMask) != 0;

            if (primaryAxisIndex >= 0)
            {
                state.primaryAxis = GetVector2Axis(ref openvrState, primaryAxisIndex);
                // Click bit for the chosen slot, found through the shifted Axis0 mask.
                state.primaryAxisButton = (openvrState.ulButtonPressed & (OpenVRAxis0ButtonMask << primaryAxisIndex)) != 0;
                validInputs |= XRInputDevice.VRControllerInputs.PrimaryAxis | XRInputDevice.VRControllerInputs.PrimaryAxisButton;
            }
            else
            {
                state.primaryAxis = Vector2.zero;
                state.primaryAxisButton = false;
            }

            if (triggerAxisIndex >= 0)
            {
                state.triggerAxis = GetFloatAxis(ref openvrState, triggerAxisIndex);
                validInputs |= XRInputDevice.VRControllerInputs.TriggerAxis;
            }
            else
            {
                state.triggerAxis = 0;
            }

            return validInputs;
        }
    }
}
