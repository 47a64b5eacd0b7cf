// Stand-in for Valve's OpenVR C# binding (openvr_api.cs): the system interface, the controller state
// structs and the enums the code reads. No headset is attached: every device lookup answers "no device".
using System.Runtime.InteropServices;

namespace Valve.VR
{
    public enum ETrackedControllerRole { Invalid = 0, LeftHand = 1, RightHand = 2, OptOut = 3, Treadmill = 4, Stylus = 5, Max = 5 }

    public enum ETrackedPropertyError
    {
        TrackedProp_Success = 0, TrackedProp_WrongDataType = 1, TrackedProp_WrongDeviceClass = 2, TrackedProp_BufferTooSmall = 3,
        TrackedProp_UnknownProperty = 4, TrackedProp_InvalidDevice = 5, TrackedProp_CouldNotContactServer = 6, TrackedProp_ValueNotProvidedByDevice = 7,
        TrackedProp_StringExceedsMaximumLength = 8, TrackedProp_NotYetAvailable = 9, TrackedProp_PermissionDenied = 10, TrackedProp_InvalidOperation = 11,
    }

    public enum ETrackedDeviceProperty
    {
        Prop_Invalid = 0,
        Prop_Axis0Type_Int32 = 3002, Prop_Axis1Type_Int32 = 3003, Prop_Axis2Type_Int32 = 3004, Prop_Axis3Type_Int32 = 3005, Prop_Axis4Type_Int32 = 3006,
    }

    public enum EVRControllerAxisType { k_eControllerAxis_None = 0, k_eControllerAxis_TrackPad = 1, k_eControllerAxis_Joystick = 2, k_eControllerAxis_Trigger = 3 }

    public enum EVRButtonId
    {
        k_EButton_System = 0, k_EButton_ApplicationMenu = 1, k_EButton_Grip = 2, k_EButton_DPad_Left = 3, k_EButton_DPad_Up = 4,
        k_EButton_DPad_Right = 5, k_EButton_DPad_Down = 6, k_EButton_A = 7, k_EButton_ProximitySensor = 31,
        k_EButton_Axis0 = 32, k_EButton_Axis1 = 33, k_EButton_Axis2 = 34, k_EButton_Axis3 = 35, k_EButton_Axis4 = 36,
        k_EButton_SteamVR_Touchpad = 32, k_EButton_SteamVR_Trigger = 33, k_EButton_Max = 64,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct VRControllerAxis_t { public float x; public float y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct VRControllerState_t
    {
        public uint unPacketNum;
        public ulong ulButtonPressed;
        public ulong ulButtonTouched;
        public VRControllerAxis_t rAxis0, rAxis1, rAxis2, rAxis3, rAxis4;
    }

    public class CVRSystem
    {
        internal CVRSystem() { }
        /// <summary>
        /// This stub returns k_unTrackedDeviceIndexInvalid for every role. The real binding asks
        /// the OpenVR runtime which device holds that role.
        /// </summary>
        public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole unDeviceType) => OpenVR.k_unTrackedDeviceIndexInvalid;
        public int GetInt32TrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError)
        {
            pError = ETrackedPropertyError.TrackedProp_InvalidDevice;
            return 0;
        }
        /// <summary>
        /// Every index gets a zeroed state and false here. The real call fills the state from the
        /// runtime when the index is a connected controller.
        /// </summary>
        public bool GetControllerState(uint unControllerDeviceIndex, ref VRControllerState_t pControllerState, uint unControllerStateSize)
        {
            pControllerState = default;
            return false;
        }
    }

    public class OpenVR
    {
        public const uint k_unTrackedDeviceIndexInvalid = 0xFFFFFFFF;
        public const uint k_unControllerStateAxisCount = 5;
        static readonly CVRSystem system = new CVRSystem();
        public static CVRSystem System => system;
    }
}
