// Stand-in for Unity's XR module (UnityEngine.XR: InputDevices, InputDevice, CommonUsages, XRSettings, the legacy
// XRDevice): no headset is connected. `UnityEngine.StandIn.XRRuntime` lets a host connect devices and set the values
// their feature usages report; TryGetFeatureValue returns what was set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye = 0, RightEye = 1, CenterEye = 2, Head = 3, LeftHand = 4, RightHand = 5, GameController = 6, TrackingReference = 7, HardwareTracker = 8 }

    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0, HeadMounted = 1, Camera = 2, HeldInHand = 4, HandTracking = 8, EyeTracking = 16, TrackedDevice = 32,
        Controller = 64, TrackingReference = 128, Left = 256, Right = 512, Simulated6DOF = 1024
    }

    [Flags]
    public enum InputTrackingState : uint { None = 0, Position = 1, Rotation = 2, Velocity = 4, AngularVelocity = 8, Acceleration = 16, AngularAcceleration = 32, All = 63 }

    [Flags]
    public enum TrackingOriginModeFlags { Unknown = 0, Device = 1, Floor = 2, TrackingReference = 4, Unbounded = 8 }

    public enum InputFeatureType : uint { Custom = 0, Binary = 1, DiscreteStates = 2, Axis1D = 3, Axis2D = 4, Axis3D = 5, Rotation = 6, Hand = 7, Bone = 8, Eyes = 9 }

    public struct InputFeatureUsage : IEquatable<InputFeatureUsage>
    {
        public string name { get; }
        public InputFeatureType type { get; }
        internal InputFeatureUsage(string name, InputFeatureType type) { this.name = name; this.type = type; }
        public bool Equals(InputFeatureUsage o) => name == o.name && type == o.type;
        public override bool Equals(object o) => o is InputFeatureUsage u && Equals(u);
        public override int GetHashCode() => HashCode.Combine(name, type);
    }

    public struct InputFeatureUsage<T> : IEquatable<InputFeatureUsage<T>>
    {
        public string name { get; set; }
        public InputFeatureUsage(string usageName) { name = usageName; }
        public bool Equals(InputFeatureUsage<T> o) => name == o.name;
        public override bool Equals(object o) => o is InputFeatureUsage<T> u && Equals(u);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        internal InputFeatureType featureType =>
            typeof(T) == typeof(bool) ? InputFeatureType.Binary : typeof(T) == typeof(uint) ? InputFeatureType.DiscreteStates
            : typeof(T) == typeof(float) ? InputFeatureType.Axis1D : typeof(T) == typeof(Vector2) ? InputFeatureType.Axis2D
            : typeof(T) == typeof(Vector3) ? InputFeatureType.Axis3D : typeof(T) == typeof(Quaternion) ? InputFeatureType.Rotation
            : InputFeatureType.Custom;
    }

    public static class CommonUsages
    {
        public static InputFeatureUsage<bool> userPresence = new InputFeatureUsage<bool>("UserPresence");
        public static InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
        public static InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static InputFeatureUsage<Vector2> primary2DAxis = new InputFeatureUsage<Vector2>("Primary2DAxis");
        public static InputFeatureUsage<Vector3> devicePosition = new InputFeatureUsage<Vector3>("DevicePosition");
        public static InputFeatureUsage<Vector3> deviceVelocity = new InputFeatureUsage<Vector3>("DeviceVelocity");
        public static InputFeatureUsage<Vector3> deviceAngularVelocity = new InputFeatureUsage<Vector3>("DeviceAngularVelocity");
        public static InputFeatureUsage<Vector3> leftEyePosition = new InputFeatureUsage<Vector3>("LeftEyePosition");
        public static InputFeatureUsage<Vector3> rightEyePosition = new InputFeatureUsage<Vector3>("RightEyePosition");
        public static InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
    }

    public struct HapticCapabilities
    {
        public uint numChannels { get; set; }
        public bool supportsImpulse { get; set; }
        public bool supportsBuffer { get; set; }
        public uint bufferFrequencyHz { get; set; }
        public uint bufferMaxSize { get; set; }
        public uint bufferOptimalSize { get; set; }
    }

    public class XRInputSubsystemDescriptor
    {
        public string id { get; }
        internal XRInputSubsystemDescriptor(string id) { this.id = id; }
    }

    // the XR runtime's input provider (one per loader: "oculus input", "OpenVR Input", …)
    public class XRInputSubsystem
    {
        TrackingOriginModeFlags origin = TrackingOriginModeFlags.Device;
        public XRInputSubsystemDescriptor SubsystemDescriptor { get; }
        /// <summary>
        /// Every subsystem here starts out reporting Device and Floor, whatever runtime its id
        /// names. TrySetTrackingOriginMode checks only these flags. In Unity the input provider
        /// decides which origin modes it supports.
        /// </summary>
        public TrackingOriginModeFlags supportedTrackingOriginModes { get; internal set; } = TrackingOriginModeFlags.Device | TrackingOriginModeFlags.Floor;
        internal XRInputSubsystem(string id) { SubsystemDescriptor = new XRInputSubsystemDescriptor(id); }
        public TrackingOriginModeFlags GetTrackingOriginMode() => origin;
        public bool TrySetTrackingOriginMode(TrackingOriginModeFlags mode)
        {
            if ((supportedTrackingOriginModes & mode) != mode || mode == TrackingOriginModeFlags.Unknown) return false;
            origin = mode;
            return true;
        }
    }

    public struct InputDevice : IEquatable<InputDevice>
    {
        internal readonly ulong id;
        internal InputDevice(ulong id) { this.id = id; }
        internal InputDevices.Record record => id != 0 && InputDevices.connected.TryGetValue(id, out var r) ? r : null;

        public bool isValid => record != null;
        public string name => record?.name;
        public string manufacturer => record?.manufacturer;
        public InputDeviceCharacteristics characteristics => record?.characteristics ?? InputDeviceCharacteristics.None;
        public XRInputSubsystem subsystem => record?.subsystem;

        bool TryGet<T>(InputFeatureUsage<T> usage, out T value)
        {
            if (record != null && record.values.TryGetValue(usage.name, out var v) && v is T t) { value = t; return true; }
            value = default;
            return false;
        }
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector2> usage, out Vector2 value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Vector3> usage, out Vector3 value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => TryGet(usage, out value);

        public bool TryGetFeatureUsages(List<InputFeatureUsage> featureUsages)
        {
            if (featureUsages == null) throw new ArgumentNullException(nameof(featureUsages));
            featureUsages.Clear();
            var r = record;
            if (r == null) return false;
            featureUsages.AddRange(r.usages);
            return true;
        }

        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities)
        {
            var r = record;
            capabilities = r?.haptics ?? default;
            return r?.haptics != null;
        }

        // no motor to drive: the impulse is accepted when the device has one
        public bool SendHapticImpulse(uint channel, float amplitude, float duration = 1f)
        {
            var h = record?.haptics;
            return h != null && h.Value.supportsImpulse && channel < h.Value.numChannels;
        }

        public bool Equals(InputDevice o) => id == o.id;
        public override bool Equals(object o) => o is InputDevice d && Equals(d);
        public override int GetHashCode() => id.GetHashCode();
        public static bool operator ==(InputDevice a, InputDevice b) => a.id == b.id;
        public static bool operator !=(InputDevice a, InputDevice b) => a.id != b.id;
    }

    public static class InputDevices
    {
        internal sealed class Record
        {
            public string name, manufacturer;
            public InputDeviceCharacteristics characteristics;
            public XRInputSubsystem subsystem;
            public HapticCapabilities? haptics;
            public readonly Dictionary<string, object> values = new Dictionary<string, object>();
            public readonly List<InputFeatureUsage> usages = new List<InputFeatureUsage>();
        }

        internal static readonly Dictionary<ulong, Record> connected = new Dictionary<ulong, Record>();
        static ulong nextId;

        public static event Action<InputDevice> deviceConnected;
        public static event Action<InputDevice> deviceDisconnected;

        public static InputDevice GetDeviceAtXRNode(XRNode node)
        {
            foreach (var pair in connected)
                if (Matches(pair.Value.characteristics, node)) return new InputDevice(pair.Key);
            return default;
        }

        static bool Matches(InputDeviceCharacteristics c, XRNode node)
        {
            bool Has(InputDeviceCharacteristics f) => (c & f) == f;
            switch (node)
            {
                case XRNode.Head: case XRNode.CenterEye: case XRNode.LeftEye: case XRNode.RightEye: return Has(InputDeviceCharacteristics.HeadMounted);
                case XRNode.LeftHand: return Has(InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Left);
                case XRNode.RightHand: return Has(InputDeviceCharacteristics.HeldInHand | InputDeviceCharacteristics.Right);
                case XRNode.GameController: return Has(InputDeviceCharacteristics.Controller) && !Has(InputDeviceCharacteristics.HeldInHand);
                case XRNode.TrackingReference: return Has(InputDeviceCharacteristics.TrackingReference);
                default: return Has(InputDeviceCharacteristics.TrackedDevice) && (c & (InputDeviceCharacteristics.HeadMounted | InputDeviceCharacteristics.HeldInHand)) == 0;
            }
        }

        internal static InputDevice Connect(Record r)
        {
            var id = ++nextId;
            connected[id] = r;
            var device = new InputDevice(id);
            deviceConnected?.Invoke(device);
            return device;
        }

        internal static void Disconnect(InputDevice device)
        {
            var r = device.record;
            if (r == null) return;
            deviceDisconnected?.Invoke(device);
            connected.Remove(device.id);
        }

        internal static void Set<T>(InputDevice device, InputFeatureUsage<T> usage, T value)
        {
            var r = device.record ?? throw new ArgumentException("The device is not connected.");
            if (!r.values.ContainsKey(usage.name)) r.usages.Add(new InputFeatureUsage(usage.name, usage.featureType));
            r.values[usage.name] = value;
        }
    }

    public static class XRSettings
    {
        /// <summary>
        /// In Unity, turning this on or off starts or stops XR rendering. Here it only stores the
        /// flag.
        /// </summary>
        public static bool enabled { get; set; }
        public static bool isDeviceActive => enabled && loadedDeviceName.Length > 0;
        /// <summary>
        /// This starts empty, and XRRuntime.Reset empties it again. Unless a name is set through
        /// the internal setter, isDeviceActive and XRDevice.isPresent stay false even while enabled
        /// is true. In Unity it names the loaded XR device.
        /// </summary>
        public static string loadedDeviceName { get; internal set; } = "";
    }

    // the pre-2020 device query (UnityEngine.XR.XRDevice)
    public static class XRDevice
    {
        public static bool isPresent => XRSettings.isDeviceActive;
        /// <summary>
        /// Unity reports the connected headset's model. Here it is the name of the first connected
        /// device that GetDeviceAtXRNode matches to Head, meaning any device with the HeadMounted
        /// flag. It is empty when there is none.
        /// </summary>
        public static string model
        {
            get
            {
                var head = InputDevices.GetDeviceAtXRNode(XRNode.Head);
                return head.isValid ? head.name : "";
            }
        }
    }
}

namespace UnityEngine.Experimental.XR
{
    // the program imports this namespace but uses nothing from it
    static class NamespaceInUse { }
}

namespace UnityEngine.StandIn
{
    using UnityEngine.XR;

    // What an XR runtime reports: a host connects headsets and controllers and sets their feature values.
    public static class XRRuntime
    {
        public static InputDevice AddDevice(string name, InputDeviceCharacteristics characteristics, string subsystemId, string manufacturer = "",
            HapticCapabilities? haptics = null)
        {
            var subsystem = InputDevices.connected.Values.Select(r => r.subsystem).FirstOrDefault(s => s.SubsystemDescriptor.id == subsystemId)
                ?? new XRInputSubsystem(subsystemId);
            return InputDevices.Connect(new InputDevices.Record
            {
                name = name, manufacturer = manufacturer, characteristics = characteristics, subsystem = subsystem, haptics = haptics
            });
        }

        public static void SetFeatureValue<T>(InputDevice device, InputFeatureUsage<T> usage, T value) => InputDevices.Set(device, usage, value);

        public static void RemoveDevice(InputDevice device) => InputDevices.Disconnect(device);

        // every device disconnected and no XR display loaded (between tests)
        public static void Reset()
        {
            foreach (var id in InputDevices.connected.Keys.ToArray()) InputDevices.Disconnect(new InputDevice(id));
            XRSettings.enabled = false;
            XRSettings.loadedDeviceName = "";
        }
    }
}
