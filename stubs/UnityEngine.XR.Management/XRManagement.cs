// Stand-in for Unity's XR Plug-in Management (UnityEngine.XR.Management): the general settings with a loader list
// that starts empty (the project's settings asset isn't here; a host adds loaders). A loader initialises only when
// the XR runtime it drives reports its headset (see UnityEngine.StandIn.XRRuntime), as on a machine without one
// it fails.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.XR.Management
{
    public class XRGeneralSettings : ScriptableObject
    {
        static XRGeneralSettings instance;
        public static XRGeneralSettings Instance
        {
            get
            {
                if (instance) return instance;
                instance = CreateInstance<XRGeneralSettings>();
                instance.Manager = CreateInstance<XRManagerSettings>();
                return instance;
            }
        }
        public XRManagerSettings Manager { get; set; }
    }

    public sealed class XRManagerSettings : ScriptableObject
    {
        public List<XRLoader> loaders { get; } = new List<XRLoader>();
    }

    public abstract class XRLoader : ScriptableObject
    {
        public virtual bool Initialize() => true;
        public virtual bool Start() => true;
        public virtual bool Stop() => true;
        public virtual bool Deinitialize() => true;
    }

    // A loader for one XR runtime: it finds the runtime's headset by the runtime's input subsystem id and then
    // loads the runtime's display.
    public abstract class XRLoaderHelper : XRLoader
    {
        internal virtual string inputSubsystemId => null;
        internal virtual string displaySubsystemId => null;
        bool initialized, started;

        public override bool Initialize()
        {
            var found = inputSubsystemId != null && InputDevices.connected.Values.Any(r => r.subsystem.SubsystemDescriptor.id == inputSubsystemId
                && (r.characteristics & InputDeviceCharacteristics.HeadMounted) != 0);
            if (!found) { Debug.Log($"{GetType().Name}: no headset found"); return false; }
            initialized = true;
            XRSettings.loadedDeviceName = displaySubsystemId;
            return true;
        }
        public override bool Start()
        {
            if (!initialized) return false;
            started = XRSettings.enabled = true;
            return true;
        }
        public override bool Stop()
        {
            if (started) XRSettings.enabled = started = false;
            return true;
        }
        public override bool Deinitialize()
        {
            Stop();
            if (initialized && XRSettings.loadedDeviceName == displaySubsystemId) XRSettings.loadedDeviceName = "";
            initialized = false;
            return true;
        }
    }
}
