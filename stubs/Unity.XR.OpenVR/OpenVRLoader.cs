// Stand-in for the OpenVR XR Plugin's loader (Unity.XR.OpenVR): initialises only with a SteamVR headset connected.
using UnityEngine.XR.Management;

namespace Unity.XR.OpenVR
{
    public class OpenVRLoader : XRLoaderHelper
    {
        internal override string inputSubsystemId => "OpenVR Input";
        internal override string displaySubsystemId => "OpenVR Display";
    }
}
