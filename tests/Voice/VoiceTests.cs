/*
 * Tests that voice frames from a local voice reach the other player's speaker. Two SDKs join one
 * space through the StandIn fixture. Each gets a Walkie frontend: outgoing frames are serialized
 * with BinaryFormatter and sent through Api.SendVoice, and incoming OnVoiceThreaded packets are
 * fed into that side's VoiceClient queue, which hands frames to ReceiveFrame. Tests push frames
 * from a Pusher source by hand, then pump both Apis through Both until the listener's queue fills.
 * Walkie2 keeps its packets in a list with no network, so a test can drop one and watch it come
 * back as a missing frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Port;
using Tests.Server;
using UnityEngine;
using UnityEngine.StandIn;
using Wild;
using Wild.Audio;
using Wild.Audio.Unity;
using Wild.Voice;
using Xunit;

namespace Tests.Voice
{
    // Voice chat between two players in one space: the program's voice classes (VoiceClient, LocalVoice, the stand-in
    // microphone through WildAudioWrapper, AudioStreamPlayer) with frames carried as WalkieManager carries them
    // (BinaryFormatter packets through Port.Api.SendVoice / OnVoiceThreaded over MQTT).
    [Collection("StandIn")]
    public class VoiceTests : IDisposable
    {
        /// <summary>
        /// Shared fixture of the "StandIn" collection; it supplies the two connected SDKs used by
        /// TwoInASpace.
        /// </summary>
        readonly StandIn si;
        public VoiceTests(StandIn si) { this.si = si; }
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so Player.Reset
        /// runs once after every test.
        /// </summary>
        public void Dispose() => Player.Reset();

        (Sdk a, Sdk b) TwoInASpace()
        {
            // The third element of the fixture's tuple is not needed here and is discarded.
            var (a, b, _) = si.TwoInASpace();
            // voice goes out only to a space with others in it
            a.api.AnnouncePerson(); b.api.AnnouncePerson();
            // Polls for up to 15 s until each side lists the other's device id among its peers;
            // voice sent before that point would have no recipient.
            Assert.True(Both(a, b, () => a.api.people.GetPeerIds().Contains(b.api.deviceid) && b.api.people.GetPeerIds().Contains(a.api.deviceid)), "people not seen");
            return (a, b);
        }


        /// <summary>
        /// Polls a condition until it holds or ms elapses. Each round updates both Apis, advances
        /// one Player frame, then checks the condition and sleeps 10 ms. The condition is only
        /// checked after an update, so even a condition already true at entry costs one round.
        /// </summary>
        static bool Both(Sdk a, Sdk b, Func<bool> done, int ms = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < until)
            {
                a.api.Update(); b.api.Update();
                Player.Frame();
                if (done()) return true;
                Thread.Sleep(10);
            }
            return false;
        }

        // WalkieManager's side of IVoiceFrontend for one Port.Api: packets out through SendVoice, in through OnVoiceThreaded
        class Walkie : IVoiceFrontend, IVoiceReceiver
        {
            readonly Api port;
            public readonly VoiceClient client;
            public readonly List<float[]> local = new List<float[]>();
            /// <summary>
            /// A ConcurrentQueue, because ReceiveFrame runs on whatever thread raises
            /// OnVoiceThreaded, while the test reads the queue from its own thread.
            /// </summary>
            public readonly ConcurrentQueue<(float[] frame, bool missing)> heard = new ConcurrentQueue<(float[], bool)>();
            /// <summary>
            /// The last VoiceInfo announced by the client; the first test reads the voice id from
            /// it.
            /// </summary>
            public VoiceInfo sent;

            public Walkie(Api port)
            {
                this.port = port;
                client = new VoiceClient(this);
                // Each incoming packet is queued under its sender id v.Id and that sender's queue
                // is processed at once, with this Walkie as receiver, so ReceiveFrame fires on the
                // network thread.
                port.OnVoiceThreaded += v => { client.EnqueueVoiceWork(v.Id, v.Data); client.ProcessVoiceQueue(v.Id, this); };
            }

            public void LogError(string fmt, params object[] args) { }
            public void LogWarning(string fmt, params object[] args) { }
            public void LogInfo(string fmt, params object[] args) { }
            public void LogDebug(string fmt, params object[] args) { }
            /// <summary>
            /// Also sets the Api's audio format, which the first test checks against the voice's
            /// sampling rate.
            /// </summary>
            public void SendVoicesInfo(VoiceInfo info) { sent = info; port.audio.SetFormat(info.channels, info.samplingRate); }
            public void SendFrame(object content) => throw new NotImplementedException();
            public void SendFrameThreaded(object content)
            {
                var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The bytes are wrapped with this side's device id, which the receiving side sees
                // as v.Id and uses as the queue key.
                using (var ms = new System.IO.MemoryStream()) { bf.Serialize(ms, content); port.SendVoice(new Port.Voice(port.deviceid, ms.ToArray())); }
            }
            /// <summary>
            /// Called from the source's thread, so the list is locked; each buffer is expected to
            /// be a float[].
            /// </summary>
            public void OnLocalFrameThreaded(object buffer) { lock (local) local.Add((float[])buffer); }
            public bool SupportsArraySegmentSerialization => false;
            public object DeserializePacket(byte[] packet)
            {
                // Reverses SendFrameThreaded: a read-only stream over the received bytes is
                // deserialized back into the object the sender wrote.
                using (var ms = new System.IO.MemoryStream(packet, false))
                    return new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(ms);
            }
            public void ReceiveFrame(string playerId, byte voiceId, float[] frame, bool missing) => heard.Enqueue((frame, missing));
        }

        // a source that pushes the frames a test gives it, as the native microphone does from its own thread
        class Pusher : IAudioStream<float>
        {
            public int SamplingRate => 16000;
            public bool NeedsService => false;
            /// <summary>
            /// Raised only by Push, synchronously on the pushing thread, so a test sees the voice's
            /// reaction as soon as Push returns.
            /// </summary>
            public event Action<float[]> OnDataAvailable;
            /// <summary>
            /// Set by Dispose; tests use it to see that removing a voice closes its source.
            /// </summary>
            public bool disposed;
            public bool GetData(float[] buffer) => false;
            public void Push(float[] frame) => OnDataAvailable?.Invoke(frame);
            public void Dispose() => disposed = true;
        }

        /// <summary>
        /// n samples of a sine peaking at amp; for example Tone(3, 0.5f) gives 0, about 0.148 and
        /// about 0.282. One period is about 21 samples.
        /// </summary>
        static float[] Tone(int n, float amp) => Enumerable.Range(0, n).Select(i => amp * (float)Math.Sin(i * 0.3)).ToArray();

        [Fact]
        public void PushToTalkFramesReachTheOtherPlayersSpeaker()
        {
            var (a, b) = TwoInASpace();
            using (a) using (b)
            {
                var talker = new Walkie(a.api); var listener = new Walkie(b.api);
                var mic = new Pusher();
                // 16 kHz mono with 20 ms frames, so info.frameSize here is 16000 × 0.020 = 320
                // samples.
                var info = new VoiceInfo(16000, 1, (int)FrameDuration.Frame20ms, 30000);
                var voice = talker.client.CreateLocalVoice(mic, info);
                // With the detector off, sending depends only on Transmit, not on the signal
                // level.
                voice.VoiceDetector.On = false;
                Assert.Contains(voice, talker.client.LocalVoices);
                // CreateLocalVoice announces the voice through SendVoicesInfo, which Walkie
                // records in sent and applies to a.api.audio.
                Assert.Equal(voice.Id, talker.sent.voiceId);
                Assert.Equal(16000, a.api.audio.samplingRate);
                // The listener learns the format directly rather than over the network, and files
                // it under the talker's device id.
                listener.client.onVoiceInfo(a.api.deviceid, info);
                Assert.Equal(16000, listener.client.RemoteVoiceInfos.Single(r => r.PlayerId == a.api.deviceid).Info.samplingRate);

                // button up: the microphone is measured and shown locally, nothing is sent
                mic.Push(Tone(info.frameSize, 0.5f));
                // The local frame callback runs before Push returns, so exactly one frame is
                // already there.
                Assert.Single(talker.local);
                Assert.False(voice.IsTransmitting);
                Assert.True(voice.LevelMeter.CurrentAvgAmp > 0f);
                // Pumps the listener for 300 ms so that any packet that was sent would have had
                // time to arrive.
                b.Pump(300);
                Assert.Empty(listener.heard);

                // button down: the frames travel, in order, to the other player's speaker
                voice.Transmit = true;
                Assert.True(voice.IsTransmitting);
                // Amplitudes 0.1 to 0.5 make each frame different, so the order check below can
                // fail if frames are swapped.
                var frames = Enumerable.Range(1, 5).Select(i => Tone(info.frameSize, 0.1f * i)).ToList();
                foreach (var f in frames) { mic.Push(f); a.Pump(30); } // a frame each 20 ms or so, as a microphone gives them
                Assert.True(Both(a, b, () => listener.heard.Count >= 5), "frames not received");
                var got = listener.heard.ToArray();
                Assert.All(got, h => Assert.False(h.missing));
                // Exact float equality, so samples arrive unchanged along this path.
                for (int i = 0; i < 5; i++) Assert.Equal(frames[i], got[i].frame);

                var go = new GameObject("speaker");
                var player = new AudioStreamPlayer(go.AddComponent<AudioSource>(), "test:");
                player.Start(info.samplingRate, info.channels, info.frameSize, 40);
                Assert.True(player.IsStarted);
                foreach (var h in got) player.OnAudioFrame(h.frame);
                player.Update();
                Assert.True(player.IsPlaying);
                var played = new float[info.frameSize];
                // Reads one frame at offset frameDurationSamples × 2, which is 640 for 20 ms at 16
                // kHz. That is where the third frame was written, so the samples match frames[2].
                player.AudioSource.clip.GetData(played, info.frameDurationSamples * 2);
                Assert.Equal(frames[2], played);

                // removed: the microphone is closed and no longer serviced
                voice.RemoveSelf();
                Assert.True(mic.disposed);
                Assert.Empty(talker.client.LocalVoices);
                // Drops every remote voice filed under the talker's id, leaving no remote voices.
                listener.client.removePlayerVoices(a.api.deviceid);
                Assert.Empty(listener.client.RemoteVoiceInfos);
            }
        }

        [Fact]
        public void VoiceDetectionSendsSpeechAndNotSilence()
        {
            var (a, b) = TwoInASpace();
            using (a) using (b)
            {
                var talker = new Walkie(a.api); var listener = new Walkie(b.api);
                var mic = new Pusher();
                var info = new VoiceInfo(16000, 1, (int)FrameDuration.Frame20ms, 30000);
                var voice = talker.client.CreateLocalVoice(mic, info);
                listener.client.onVoiceInfo(a.api.deviceid, info);
                voice.VoiceDetector.On = true;
                // With no activity delay, a change in detection takes effect on the same frame
                // that caused it.
                voice.VoiceDetector.ActivityDelayMs = 0;

                // calibrated on background noise: the threshold sits above it
                voice.VoiceDetectorCalibrate(1000);
                Assert.True(voice.VoiceDetectorCalibrating);
                for (int i = 0; i < 60; i++) mic.Push(Tone(info.frameSize, 0.02f));
                Assert.False(voice.VoiceDetectorCalibrating);
                // The noise peaks at 0.02, so the threshold is expected close to it and below
                // speech level.
                Assert.InRange(voice.VoiceDetector.Threshold, 0.015f, 0.1f);
                voice.Transmit = true;
                // Transmit is on, but a noise frame under the threshold keeps the voice from
                // sending.
                mic.Push(Tone(info.frameSize, 0.02f));
                Assert.False(voice.VoiceDetector.Detected);
                Assert.False(voice.IsTransmitting);
                b.Pump(300);
                Assert.Empty(listener.heard);

                // A 0.8 peak is well above the threshold, so this single frame is detected and
                // sent.
                mic.Push(Tone(info.frameSize, 0.8f));
                Assert.True(voice.VoiceDetector.Detected);
                Assert.True(Both(a, b, () => listener.heard.Count == 1), "speech not received");
                // An all-zero frame drops detection at once because the delay is 0, so no second
                // packet follows.
                mic.Push(new float[info.frameSize]);
                Assert.False(voice.IsTransmitting);
                b.Pump(300);
                Assert.Single(listener.heard);
            }
        }

        [Fact]
        public void LostFramesArriveAsMissingSilence()
        {
            // Two network-free frontends; packets are moved between them by hand.
            var sender = new Walkie2();
            var receiver = new Walkie2();
            var info = new VoiceInfo(16000, 1, (int)FrameDuration.Frame20ms, 30000);
            var mic = new Pusher();
            var voice = sender.client.CreateLocalVoice(mic, info);
            voice.VoiceDetector.On = false;
            voice.Transmit = true;
            // A fixed player id under which the receiver files the sender's voice.
            receiver.client.onVoiceInfo("ann", info);
            // Push runs synchronously and each frame is transmitted, so four packets exist by the
            // next line.
            for (int i = 0; i < 4; i++) mic.Push(Tone(info.frameSize, 0.3f));
            // the second packet is lost on the way
            receiver.client.EnqueueVoiceWork("ann", sender.packets[0]);
            receiver.client.EnqueueVoiceWork("ann", sender.packets[2]);
            receiver.client.EnqueueVoiceWork("ann", sender.packets[3]);
            // Processing the queue finds the gap between packets 0 and 2 and reports one missing
            // frame in its place.
            receiver.client.ProcessVoiceQueue("ann", receiver);
            Assert.Equal(new[] { false, true, false, false }, receiver.heard.Select(h => h.missing).ToArray());
            // The frame filling the gap is silence of a full frame's length.
            Assert.All(receiver.heard[1].frame, s => Assert.Equal(0f, s));
            Assert.Equal(info.frameSize, receiver.heard[1].frame.Length);
        }

        // the frontend without a network: packets are kept
        class Walkie2 : IVoiceFrontend, IVoiceReceiver
        {
            public readonly VoiceClient client;
            /// <summary>
            /// Serialized packets in send order; the microphone test reads them from the test
            /// thread while the device thread adds to them.
            /// </summary>
            public readonly List<byte[]> packets = new List<byte[]>();
            public readonly List<(float[] frame, bool missing)> heard = new List<(float[], bool)>();
            public Walkie2() { client = new VoiceClient(this); }
            public void LogError(string fmt, params object[] args) { }
            public void LogWarning(string fmt, params object[] args) { }
            public void LogInfo(string fmt, params object[] args) { }
            public void LogDebug(string fmt, params object[] args) { }
            /// <summary>
            /// There is no peer here, so the announced format is dropped.
            /// </summary>
            public void SendVoicesInfo(VoiceInfo info) { }
            public void SendFrame(object content) => throw new NotImplementedException();
            public void SendFrameThreaded(object content)
            {
                using (var ms = new System.IO.MemoryStream()) { new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(ms, content); packets.Add(ms.ToArray()); }
            }
            public void OnLocalFrameThreaded(object buffer) { }
            public bool SupportsArraySegmentSerialization => false;
            public object DeserializePacket(byte[] packet)
            {
                using (var ms = new System.IO.MemoryStream(packet, false))
                    return new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(ms);
            }
            public void ReceiveFrame(string playerId, byte voiceId, float[] frame, bool missing) => heard.Add((frame, missing));
        }

        // choosing a microphone: the stand-in device is listed, opens, and its frames (the file of WS_AUDIO_INPUT_FILE, or
        // silence) reach a local voice from the device's thread, one frame of the voice's duration at a time
        [Fact]
        public void TheStandInMicrophoneIsListedOpensAndDeliversFrames()
        {
            var mics = WildAudioWrapper.inputs;
            Assert.Contains("Stand-in Microphone", mics);
            var stream = WildAudioWrapper.OpenInputStream("Stand-in Microphone", 16000, (int)FrameDuration.Frame20ms, true);
            try
            {
                Assert.True(stream.Enabled);
                Assert.False(stream.HasAEC);
                Assert.Equal(1, stream.Channels);
                var frontend = new Walkie2();
                var voice = frontend.client.CreateLocalVoice(stream, new VoiceInfo(16000, 1, (int)FrameDuration.Frame20ms, 30000));
                voice.VoiceDetector.On = false;
                voice.Transmit = true;
                var until = DateTime.UtcNow.AddSeconds(5);
                while (frontend.packets.Count < 3 && DateTime.UtcNow < until) Thread.Sleep(20);
                Assert.True(frontend.packets.Count >= 3, "no frames from the stand-in microphone");
                var content = (object[])frontend.DeserializePacket(frontend.packets[0]);
                // The packet is an object array whose element 2 holds the samples: 320 of them,
                // one 20 ms frame at 16 kHz.
                Assert.Equal(320, ((float[])content[2]).Length);
                voice.RemoveSelf();
                // Removing the voice disables the stream; finally still disposes it if an assert
                // fails.
                Assert.False(stream.Enabled);
            }
            finally { stream.Dispose(); }
        }
    }
}
