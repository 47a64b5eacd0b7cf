// Stand-in for the Oculus XR Plugin's loader (Unity.XR.Oculus): initialises only with an Oculus headset connected.
using UnityEngine.XR.Management;

namespace Unity.XR.Oculus
{
    public class OculusLoader : XRLoaderHelper
    {
        internal override string inputSubsystemId => "oculus input";
        internal override string displaySubsystemId => "oculus display";
    }
}
