/*
 * Start opens the first native output device, primes both buffers and starts the stream. After
 * that, OnAudioFrame puts frames on a concurrent queue, and the device calls OnBufferPlayed on its
 * own thread to refill and requeue the buffers in turn. Update copies the AudioSource volume into
 * the field that the fill reads. Stop, which OnDestroy also runs, closes the stream before it
 * unpins the buffers and empties the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Wild.Audio.Unity
{
    // Plays received frames straight to the native output device (Wild.Audio.Native) instead of through Unity's
    // mixer: a ring of pinned buffers, each refilled with the next frame (or silence) when the device has played it.
    // The AudioSource beside it carries the volume and the speaker's settings.
    public class DirectStreamPlayer : MonoBehaviour, IWalkieStreamPlayer
    {
        /// <summary>
        /// Two buffers alternate: while one plays, the other holds the next frame.
        /// </summary>
        const int BUFFER_COUNT = 2;

        Native.AudioStream stream;
        float[][] buffers;
        GCHandle[] handles;
        int bufferIndex;
        int playDelayFrames;
        bool buffering;
        float volume = 1.0f;
        readonly ConcurrentQueue<float[]> frames = new ConcurrentQueue<float[]>();

        public AudioSource AudioSource => GetComponent<AudioSource>();
        public bool IsStarted => stream != null;
        public bool IsPlaying { get; private set; }
        public float BufferHealth => playDelayFrames > 0 ? (float)frames.Count / playDelayFrames : 0.0f;
        public float SmoothedBufferHealth { get; private set; }
        public bool DebugInfo { get; set; }
        public float Gain { get; set; } = 1.0f;

        public void Start(int sampleRate, int channels, int frameSamples, int playBufferMs)
        {
            // Releases any earlier stream first, so Start can be called again.
            Stop();

            var device = Native.outputDevices != null && Native.outputDevices.Length > 0 ? Native.outputDevices[0] : null;
            var s = device?.Open();
            if (s == null)
            {
                Debug.LogError("DirectStreamPlayer: no output device");
                return;
            }

            var format = new Native.WSAudioFormat() { sampleRate = (uint)sampleRate, channelCount = (uint)channels };
            // If Init fails, the stream is closed and stream stays null, so the player remains
            // stopped.
            if (s.Init(format, BUFFER_COUNT, OnBufferPlayed, false) != Native.WSAudioResult.Ok)
            {
                s.Close();
                return;
            }

            // Frame length in ms comes from the interleaved sample count: 960 samples at 24000 Hz
            // in stereo gives 960·1000/48000 = 20 ms. Both Max(1, …) guards keep the division from
            // being by zero.
            var frameDurationMs = Math.Max(1, frameSamples * 1000 / Math.Max(1, sampleRate * channels));
            // A 200 ms delay with 20 ms frames waits for 10 queued frames, and the wait is never
            // less than one frame.
            playDelayFrames = Math.Max(1, playBufferMs / frameDurationMs);
            buffering = true;
            buffers = new float[BUFFER_COUNT][];
            handles = new GCHandle[BUFFER_COUNT];
            for (int i = 0; i < BUFFER_COUNT; i++)
            {
                buffers[i] = new float[frameSamples];
                // The buffers are pinned so the device can read them by address; Stop frees the
                // handles.
                handles[i] = GCHandle.Alloc(buffers[i], GCHandleType.Pinned);
            }
            bufferIndex = 0;
            // stream is assigned only once the buffers exist, because OnBufferPlayed returns early
            // while it is null.
            stream = s;

            // Both buffers are queued before the stream starts; because buffering is set, they
            // start out as silence.
            for (int i = 0; i < BUFFER_COUNT; i++)
                Enqueue(i);
            stream.Start();
        }

        public void OnAudioFrame(float[] data)
        {
            if (stream != null)
                frames.Enqueue(data);
        }

        public void Update()
        {
            // The volume is read here on the main thread, and Fill, on the device thread, uses
            // only the stored product.
            volume = Gain * (AudioSource != null ? AudioSource.volume : 1.0f);
            SmoothedBufferHealth += (BufferHealth - SmoothedBufferHealth) * 0.1f;
        }

        public void Stop()
        {
            var s = stream;
            if (s == null)
                return;
            // stream is cleared before Close, so OnBufferPlayed calls after this point return at
            // once.
            stream = null;
            s.Close();
            foreach (var h in handles)
                h.Free();
            buffers = null;
            handles = null;
            IsPlaying = false;
            while (frames.TryDequeue(out _)) { }
        }

        void OnDestroy()
        {
            Stop();
        }

        // the next frame into the buffer, or silence while the play delay fills up again
        void Fill(float[] buffer)
        {
            // Buffering ends only once a full play delay of frames is queued. An empty queue sets
            // buffering again, so each underrun waits for the delay to refill.
            if (buffering && frames.Count >= playDelayFrames)
                buffering = false;

            if (!buffering && frames.TryDequeue(out var frame))
            {
                // A frame shorter than the buffer is padded with silence, and a longer frame is
                // cut.
                var n = Math.Min(buffer.Length, frame.Length);
                for (int i = 0; i < n; i++)
                    buffer[i] = frame[i] * volume;
                Array.Clear(buffer, n, buffer.Length - n);
                IsPlaying = true;
            }
            else
            {
                Array.Clear(buffer, 0, buffer.Length);
                buffering = true;
                IsPlaying = false;
            }
        }

        void Enqueue(int i)
        {
            Fill(buffers[i]);
            stream.EnqueueBuffer(new Native.WSAudioBuffer() { ptr = handles[i].AddrOfPinnedObject(), size = buffers[i].Length * sizeof(float) });
        }

        // on the device's thread
        void OnBufferPlayed()
        {
            try
            {
                if (stream == null)
                    return;
                var i = bufferIndex;
                // Buffers are refilled in the order they were queued: 0, 1, 0, and so on.
                bufferIndex = (bufferIndex + 1) % BUFFER_COUNT;
                Enqueue(i);
            }
            catch (Exception e)
            {
                // Exceptions are logged here instead of escaping into the native callback.
                Debug.LogException(e);
            }
        }
    }
}
