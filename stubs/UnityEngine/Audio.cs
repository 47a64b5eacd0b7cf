// Stand-in for UnityEngine's audio (AudioClip, AudioSource, AudioSettings, Microphone): no sound is output and no
// device is opened; clips hold real sample data, and a source plays for its clip's length (looping ones until stopped).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public sealed class AudioClip : Object
    {
        float[] data;

        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (name == null) throw new NullReferenceException();
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        // interleaved samples from a sample frame on, wrapping around the clip's end as Unity does
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data == null || channels <= 0) return false;
            var total = this.data.Length;
            var start = ((offsetSamples * channels) % total + total) % total;
            for (var i = 0; i < data.Length; i++) data[i] = this.data[(start + i) % total];
            return true;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data == null || channels <= 0) return false;
            var total = this.data.Length;
            var start = ((offsetSamples * channels) % total + total) % total;
            for (var i = 0; i < Math.Min(data.Length, total); i++) this.data[(start + i) % total] = data[i];
            return true;
        }
        internal override Object Copy() { var c = (AudioClip)base.Copy(); c.data = (float[])data?.Clone(); return c; }
    }

    public sealed class AudioSource : Behaviour
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>
        {
            [AudioSourceCurveType.CustomRolloff] = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0)),
            [AudioSourceCurveType.SpatialBlend] = new AnimationCurve(new Keyframe(0, 0)),
            [AudioSourceCurveType.Spread] = new AnimationCurve(new Keyframe(0, 0)),
            [AudioSourceCurveType.ReverbZoneMix] = new AnimationCurve(new Keyframe(0, 1)),
        };
        double startedAt = -1;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }

        // audio runs on its own clock, not on the game's (scaled) time
        static double Now => Time.realtimeSinceStartupAsDouble;
        public bool isPlaying => startedAt >= 0 && clip != null && (loop || Now - startedAt < clip.length);
        public void Play() { if (clip != null) startedAt = Now; }
        public void Stop() => startedAt = -1;
        // the play position in sample frames: setting it moves the playing source there
        public int timeSamples { set { if (isPlaying) startedAt = Now - (double)value / clip.frequency; } }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves[type];

        // as Unity: a temporary object with a source that is destroyed when the clip has played
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * Math.Max(0.01f, Time.timeScale));
        }

        void OnEnable() { if (playOnAwake && clip != null) Play(); }
        void OnDisable() => Stop();
    }

    /// <summary>
    /// Only the buffer size and rate are here; Unity's also has speakerMode, numRealVoices and
    /// numVirtualVoices.
    /// </summary>
    public struct AudioConfiguration
    {
        public int dspBufferSize;
        public int sampleRate;
    }

    // the output configuration Unity would open the device with; no device is opened
    public sealed class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 Hz and 1024 frames whatever the machine; Unity reports what the output
        /// device was opened with.
        /// </summary>
        static readonly AudioConfiguration config = new AudioConfiguration { dspBufferSize = 1024, sampleRate = 48000 };
        public static int outputSampleRate => config.sampleRate;
        public static AudioConfiguration GetConfiguration() => config;
    }

    // no recording devices here
    public sealed class Microphone
    {
        public static string[] devices => Array.Empty<string>();
    }
}
