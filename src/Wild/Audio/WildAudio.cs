/*
 * Thin static layer over the Native audio code that lists microphone names, forwards device-change
 * subscriptions and per-frame updates, and opens input streams. OpenInputStream finds the device
 * by name and turns the frame duration into a sample count before wrapping the device.
 */
using Wild.Voice;

namespace Wild.Audio
{
    static class WildAudioWrapper
    {
        public static string[] inputs => Native.Microphone.devices;

        public static void RegisterDevicesChangedHandler(System.Action action)
        {
            Native.OnDevicesChanged += action;
        }

        public static void UnRegisterDevicesChangedHandler(System.Action action)
        {
            Native.OnDevicesChanged -= action;
        }

        public static void Update()
        {
            Native.Update();
        }

        public static IDeviceAudioStreamFloat OpenInputStream(string inputName, int targetSamplingRate, int frameDurationUs, bool requestAEC)
        {
            return new NativeSourceStreamWrapper(Native.microphones[inputName], targetSamplingRate, VoiceInfo.FrameSamples(targetSamplingRate, frameDurationUs), requestAEC);
        }

        public static void SetOutputDeviceHint(string guid)
        {
            // Takes the first output device whose guid contains the given text, so a partial guid
            // matches. If no device matches, nothing happens.
            Native.AudioDevice d = System.Array.Find(Native.outputDevices, _ => _.guid.Contains(guid));
            if(d != null)
            {
                d.SetOutputHint();
            }
        }
    }
}
