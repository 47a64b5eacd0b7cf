/*
 * Adapts two audio sources to one stream interface. The clip wrapper is polled through GetData and
 * releases samples in step with game time. The native wrapper opens a capture device, pins a ring
 * of float buffers and queues them with the device, then starts it. Each OnBufferFull callback
 * passes the next buffer in ring order to OnDataAvailable subscribers and queues it again.
 * bufferIndex and buffersFree are the state shared between the callback and the enqueue path, and
 * they keep the ring order.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using UnityEngine;
using static Wild.Audio.Native;
using Wild.Voice;
using AudioSource = UnityEngine.AudioSource;

namespace Wild
{
    /// <summary>
    /// Delivers clip samples only through GetData; the event accessors accept subscribers and drop
    /// them, so nothing is ever pushed.
    /// </summary>
    class AudioClipWrapper : IAudioStream<float>
    {
        public int SamplingRate => this.audioClip.frequency;
        public bool NeedsService => true;

        public event Action<float[]> OnDataAvailable
        {
            add
            {
            }
            remove
            {
            }
        }

        AudioClip audioClip;
        /// <summary>
        /// Next sample frame to copy from the clip; it is reset to 0 when the clip loops.
        /// </summary>
        int readPos;
        /// <summary>
        /// Game time when playback or the current loop began; time elapsed since then gives the
        /// frame the clip should have reached.
        /// </summary>
        float startTime;

        public bool Loop { get; set; }

        bool playing = true;

        public AudioClipWrapper(AudioClip audioClip)
        {
            this.audioClip = audioClip;
            this.startTime = Time.time;
        }

        /// <summary>
        /// Fills the buffer only once real time has passed the end of the next whole block, so each
        /// call copies at most one block. Example: a 48000 Hz mono clip, a 1024-float buffer and
        /// readPos 0. At t=0.02s sample is 960, which is not above 1024, so it returns false. At
        /// t=0.03s sample is 1440, so it copies from frame 0 and readPos becomes 1024.
        /// </summary>
        public bool GetData(float[] buffer)
        {
            if (!this.playing)
                return false;

            var t = Time.time - startTime;
            var sample = (int)(t * this.audioClip.frequency);
            // The buffer holds interleaved floats, so dividing by the channel count gives frames.
            var samples = buffer.Length / this.audioClip.channels;

            if (sample > readPos + samples)
            {
                this.audioClip.GetData(buffer, this.readPos);
                this.readPos += samples;

                // At the clip end it either restarts at frame 0 with a fresh time base or stops;
                // once stopped, every later call returns false.
                if (this.readPos >= this.audioClip.samples)
                {
                    if (Loop)
                    {
                        this.readPos = 0;
                        this.startTime = Time.time;
                    }
                    else
                    {
                        this.playing = false;
                    }
                }

                return true;
            }

            return false;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Wraps a native capture stream as mono float frames that arrive only through OnDataAvailable;
    /// GetData always returns false.
    /// </summary>
    internal class NativeSourceStreamWrapper : Wild.Audio.IDeviceAudioStreamFloat
    {
        const int BUFFER_COUNT = 2;
        int samplingRate;
        int channels;
        bool enabled;
        bool hasAEC;
        Wild.Audio.Native.AudioStream stream;

        public int SamplingRate => samplingRate;
        public int Channels => channels;
        public bool Enabled => enabled;
        public bool HasAEC => hasAEC;

        public bool NeedsService => false;

        public event Action<float[]> OnDataAvailable;

        /// <summary>
        /// Closes the stream first and then unpins the buffers; enabled is cleared even when the
        /// stream never opened.
        /// </summary>
        public void Dispose()
        {
            if (stream != null)
            {
                stream.Close();
                stream = null;
                FreeBuffers();
            }

            enabled = false;
        }

        public bool GetData(float[] buffer)
        {
            return false;
        }

        /// <summary>
        /// Ring of pinned buffers. bufferIndex is the buffer the next OnBufferFull reports, and
        /// buffersFree counts buffers handed back but not yet queued again.
        /// </summary>
        SourceStreamBuffer[] buffers;
        int bufferIndex;
        int buffersFree;

        /// <summary>
        /// If Open returns null or Init returns anything but WSAOK, the object keeps enabled false,
        /// rate and channels at 0, and no buffers.
        /// </summary>
        public NativeSourceStreamWrapper(AudioDevice device, int samplingRate, int frameSamples, bool requestAEC)
        {
            this.stream = device.Open();
            if (this.stream != null)
            {
                // Always asks for mono at the caller's rate; frameSamples sets the float count of
                // each buffer.
                var format = new Wild.Audio.Native.WSAudioFormat() { sampleRate = (uint)samplingRate, channelCount = 1 };

                switch (this.stream.Init(format, BUFFER_COUNT, OnBufferFull, requestAEC))
                {
                    case Wild.Audio.Native.WSAudioResult.WSAOK:
                        {
                            this.samplingRate = samplingRate;
                            this.channels = 1;
                            // AEC is only requested; the stream reports whether it was actually
                            // enabled.
                            this.hasAEC = this.stream.AECEnabled;
                            this.AllocateBuffers(BUFFER_COUNT, frameSamples);
                            // Marking every buffer free before Start makes EnqueueBuffers queue
                            // all of them.
                            this.buffersFree = BUFFER_COUNT;

                            this.enabled = this.Start();
                        }
                        break;
                }
            }
        }

        [System.Diagnostics.Conditional("ENABLE_LOG")]
        void Log(string msg)
        {
            Debug.Log($"NativeStreamWrapper : {msg}");
        }

        /// <summary>
        /// Pairs a managed array with the pinned handle whose address is passed to the native
        /// stream.
        /// </summary>
        struct SourceStreamBuffer
        {
            public float[] buffer;
            public GCHandle bufferGCHandle;
        }
        
        /// <summary>
        /// Frees any earlier set first so no pinned handle is left behind; pinning keeps each
        /// array's address fixed while it is queued.
        /// </summary>
        void AllocateBuffers(int count, int size)
        {
            FreeBuffers();

            buffers = new SourceStreamBuffer[count];
            for (var i = 0; i < count; ++i)
            {
                buffers[i].buffer = new float[size];
                buffers[i].bufferGCHandle = GCHandle.Alloc(buffers[i].buffer, GCHandleType.Pinned);
            }
        }

        void FreeBuffers()
        {
            if (buffers != null)
            {
                for (int i = 0; i < buffers.Length; ++i)
                {
                    buffers[i].bufferGCHandle.Free();
                }
                buffers = null;
            }
        }

        bool Enqueue(SourceStreamBuffer buffer)
        {
            var nativeBuffer = new Wild.Audio.Native.WSAudioBuffer();

            nativeBuffer.ptr = buffer.bufferGCHandle.AddrOfPinnedObject();
            // The native size is in bytes, so the float count is multiplied by sizeof(float).
            nativeBuffer.size = buffer.buffer.Length * sizeof(float);
            var r = stream.EnqueueBuffer(nativeBuffer) == Wild.Audio.Native.WSAudioResult.WSAOK;
            return r;
        }

        /// <summary>
        /// Queues free buffers in ring order after the ones still in flight. Example: 2 buffers,
        /// bufferIndex 1, buffersFree 1 gives index (1 + (2 - 1)) % 2 = 0. It stops at the first
        /// failure and leaves buffersFree counting the buffers not queued.
        /// </summary>
        bool EnqueueBuffers()
        {
            while (buffersFree > 0)
            {
                var i = (bufferIndex + (buffers.Length - buffersFree)) % buffers.Length;
                if (!Enqueue(buffers[i]))
                { 
                    return false;
                }
                buffersFree--;
            }

            return true;
        }

        public bool Start()
        {
            // prime our buffers with ops and then start streaming
            if (!EnqueueBuffers())
            {
                return false;
            }

            var result = stream.Start();

            return result == Wild.Audio.Native.WSAudioResult.WSAOK;
        }

        /// <summary>
        /// Reports buffers in the same ring order they were queued, advancing bufferIndex once per
        /// call.
        /// </summary>
        public void OnBufferFull()
        {
            try
            {
                var i = bufferIndex;
                bufferIndex = (bufferIndex + 1) % buffers.Length;
                var buffer = buffers[i];
                // Subscribers receive the buffer array itself, and that array is queued again
                // right after, so they must copy any data they keep past this call.
                OnDataAvailable?.Invoke(buffer.buffer);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                // Runs even when a subscriber throws, so the buffer always goes back into the
                // ring.
                buffersFree += 1;
                EnqueueBuffers();
            }
        }
    }
}
