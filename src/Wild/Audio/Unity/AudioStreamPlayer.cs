/*
 * Start has to come before any frames: it creates a looping clip of bufferSamples and resets the
 * positions. OnAudioFrame writes each frame at the written-sample count modulo the clip length.
 * Update, called repeatedly, estimates the played count from real time since playback began and
 * starts or stops the source. Both counts are absolute sample totals and are wrapped only where
 * the clip is addressed.
 */
using System;
using UnityEngine;

namespace Wild.Audio.Unity
{
    // Plays a stream of received frames through an AudioSource: the frames are written into a looping clip, and
    // playback starts once playDelayMs of them are buffered and stops when it catches up with the last frame.
    public class AudioStreamPlayer : IWalkieStreamPlayer
    {
        readonly AudioSource source;
        readonly string logPrefix;

        int frequency;
        int channels;
        int bufferSamples;
        int playDelaySamples;
        int streamSamplePos;    // samples written
        int playSamplePos;      // samples played
        int playStartPos;
        float playStartTime;

        public AudioStreamPlayer(AudioSource audioSource, string logPrefix)
        {
            this.source = audioSource;
            this.logPrefix = logPrefix;
        }

        public AudioSource AudioSource => source;
        public bool IsStarted { get; private set; }
        public bool IsPlaying => IsStarted && source.isPlaying;
        public float BufferHealth { get; private set; }
        public float SmoothedBufferHealth { get; private set; }
        public bool DebugInfo { get; set; }
        public float Gain { get; set; } = 1.0f;

        public void Start(int sampleRate, int channels, int frameSamples, int playBufferMs)
        {
            this.frequency = sampleRate;
            this.channels = channels;
            // For example, 200 ms at 24000 Hz gives 4800 samples of delay.
            this.playDelaySamples = playBufferMs * sampleRate / 1000;
            // The clip holds four times the delay plus a frame, and one second more. With a
            // 4800-sample delay, 480-sample frames and 24000 Hz, that is 4·5280 + 24000 = 45120
            // samples.
            this.bufferSamples = 4 * (playDelaySamples + frameSamples) + sampleRate;

            source.Stop();
            source.loop = true;
            source.clip = AudioClip.Create("AudioStreamPlayer", bufferSamples, channels, sampleRate, false);
            streamSamplePos = playSamplePos = playStartPos = 0;
            BufferHealth = SmoothedBufferHealth = 0;
            IsStarted = true;

            if (DebugInfo)
                Debug.Log(logPrefix + " Start " + sampleRate + "Hz " + channels + "ch, frame " + frameSamples + ", delay " + playBufferMs + "ms");
        }

        public void OnAudioFrame(float[] frame)
        {
            if (!IsStarted || frame.Length == 0)
                return;

            // Frames are interleaved, so each advances by its length divided by the channel count;
            // 960 floats in stereo advance 480 samples.
            var samples = frame.Length / channels;
            // A frame that would make the unplayed span longer than the clip is dropped, so audio
            // not yet played is never overwritten.
            if (streamSamplePos + samples - playSamplePos > bufferSamples)
            {
                if (DebugInfo)
                    Debug.LogWarning(logPrefix + " buffer full, frame dropped");
                return;
            }

            if (Gain != 1.0f)
            {
                // The gain is applied to a copy, so the caller's array is left unchanged.
                var scaled = new float[frame.Length];
                for (int i = 0; i < frame.Length; i++)
                    scaled[i] = frame[i] * Gain;
                frame = scaled;
            }

            source.clip.SetData(frame, streamSamplePos % bufferSamples);
            streamSamplePos += samples;
        }

        public void Update()
        {
            if (!IsStarted)
                return;

            if (source.isPlaying)
            {
                // The position is estimated from real time since Play rather than read from the
                // source. For example, 0.5 s at 24000 Hz after a start position of 1000 gives
                // 13000.
                playSamplePos = playStartPos + (int)((Time.realtimeSinceStartup - playStartTime) * frequency);
                if (playSamplePos >= streamSamplePos)
                {
                    // ran out of frames: wait for the delay to fill again
                    playSamplePos = streamSamplePos;
                    source.Stop();
                }
            }
            else if (streamSamplePos - playSamplePos >= playDelaySamples && streamSamplePos > playSamplePos)
            {
                playStartPos = playSamplePos;
                playStartTime = Time.realtimeSinceStartup;
                source.Play();
                // Set after Play to the wrapped play position, so playback resumes where it
                // stopped in the clip.
                source.timeSamples = playSamplePos % bufferSamples;
            }

            // A value of 1 means exactly the play delay is buffered; 2400 of 4800 samples gives
            // 0.5.
            BufferHealth = playDelaySamples > 0 ? (float)(streamSamplePos - playSamplePos) / playDelaySamples : 0;
            // Each update moves the smoothed value a tenth of the way toward the current one.
            SmoothedBufferHealth += (BufferHealth - SmoothedBufferHealth) * 0.1f;
        }

        public void Stop()
        {
            source.Stop();
            // Clearing the clip drops the buffered audio. OnAudioFrame ignores frames until Start
            // is called again.
            source.clip = null;
            IsStarted = false;

            if (DebugInfo)
                Debug.Log(logPrefix + " Stop");
        }
    }
}
