/*
 * Hosts the single scene-wide voice hub that links the local microphone voices, the remote voice
 * decoder and the network. Awake claims the static instance under a lock, registers the VoiceInfo
 * serializer under key "Vi", wires WalkieNetwork events, and subscribes to the voice toggle and
 * push-to-talk channels; OnDestroy undoes this once. Outgoing frames are binary-serialized and
 * handed to the network. Incoming packets are queued on the VoiceClient and decoded by VoiceWork
 * jobs on a worker thread. Every toggle is re-broadcast on "ws_WalkieToggle", and frames, info and
 * levels go out on channels named per player.
 */
using Port;
using static Port.Msg.Router;
using UnityEngine;
using Wild.Audio;
using Wild.Voice;
using System;
using System.Collections.Concurrent;
using System.Runtime.Serialization;

namespace Wild
{
    public partial class WalkieManager : WildspaceComponent, IVoiceFrontend
    {
        /// <summary>
        /// The shared instance, set only by the first Awake and cleared by OnDestroy; all reads and
        /// writes through the accessors below take _instanceLock.
        /// </summary>
        private static WalkieManager _instance;
        private static object _instanceLock = new object();
        /// <summary>
        /// Set once teardown has run, so the instance getter returns null afterwards instead of
        /// logging an error.
        /// </summary>
        private static bool _destroyed = false;
        /// <summary>
        /// Worker threads (VoiceWork) also read this, hence the lock. After teardown it yields null
        /// silently; before any Awake it logs an error and yields null.
        /// </summary>
        internal static WalkieManager instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_destroyed)
                    {
                        return null;
                    }

                    if (_instance == null)
                        Debug.LogError("You must have WalkieManager in your scene.");

                    return _instance;
                }
            }
        }

        /// <summary>
        /// Skips both the lock and the missing-instance error, for callers that can tolerate null.
        /// </summary>
        internal static WalkieManager instanceOrNull => _instance;

        public VoiceInfo myVoiceInfo { get; private set; }
        private string _myId => port.deviceid;

        private VoiceClient _voiceClient;

        private WalkieNetwork _network;


        /// <summary>
        /// Current transmit state, applied to every existing local voice by SetVoiceInput and to
        /// new ones by CreateLocalVoice.
        /// </summary>
        private bool voiceOn;


        //////////////////////////////////////////////////////////////////////////////////////
        #region MonoBehaviour Methods

        private void Awake()
        {
            lock (_instanceLock)
            {
                // Only the first instance becomes the shared one and registers the "Vi"
                // serializer; later ones only log.
                if (_instance == null)
                {
                    _instance = this;
                    _destroyed = false;
                    Api.RegisterSerializer(
                        () => new VoiceInfo(),
                        100,
                        new[] { "Vi" });
                }
                else
                {
                    Debug.LogError("Attempt to create multiple instances of WalkieSettings");
                }
            }

            _voiceClient = new VoiceClient(this);
            _voiceClient.SuppressInfoDuplicateWarning = true;

            if (WildAudioWrapper.inputs.Length < 1)
            {
                Debug.LogError("Walkie: No microphone device found");
            }

            _network = new WalkieNetwork();
            _network.OnVoiceThreaded += OnVoiceThreaded;
            _network.OnVoiceInfo += OnVoiceInfo;
            _network.OnVoiceRemoved += OnVoiceRemoved;

            // Starts with transmission on and broadcasts that state on "ws_WalkieToggle" before
            // the toggle channels are subscribed.
            SetVoiceInput(true);
            port.msg.Add("ws_voice", OnToggleVoice);
            port.msg.Add<bool>("ws_pushTalkButton", OnPushTalk);
        }

        private void OnEnable() {
            Application.RequestUserAuthorization(UserAuthorization.Microphone);
        }

        protected void Update()
        {
            _voiceClient.DebugLostPercent = WalkieSettings.Instance.DebugLostPercent;

            // Service runs once per frame on the main thread; HandleEvents then drains local
            // frames that the audio thread queued.
            _voiceClient.Service();
            localVoiceHistory.HandleEvents(port);
        }

        private void OnDestroy()
        {
            // Makes teardown run at most once, since OnApplicationQuit also calls it, and keeps a
            // non-shared instance from tearing down the shared state.
            if (this != _instance || _destroyed)
                return;

            _destroyed = true;
            _instance = null;

            _voiceClient.Dispose();
            _network.Dispose();

            port.msg.Remove("ws_voice", OnToggleVoice);
            port.msg.Remove<bool>("ws_pushTalkButton", OnPushTalk);
        }

        protected void OnApplicationQuit()
        {
            OnDestroy();
        }

        private void OnToggleVoice() => SetVoiceInput(!voiceOn);

        private void OnPushTalk(bool pressed) => SetVoiceInput(pressed);

        /// <summary>
        /// Flips every current local voice, then announces the new state so listeners such as the
        /// recorder's mute view can follow.
        /// </summary>
        private void SetVoiceInput(bool on)
        {
            voiceOn = on;

            foreach(LocalVoice lv in _voiceClient.LocalVoices)
            {
                lv.Transmit = on;
            }
            
            port.msg.Send("ws_WalkieToggle", on);
        }

        #endregion

        //////////////////////////////////////////////////////////////////////////////////////
        #region IVoiceFrontend

        public LocalVoice CreateLocalVoice(IAudioStream<float> audioClip, VoiceInfo voiceInfo)
        {
            LocalVoice lv = _voiceClient.CreateLocalVoice(audioClip, voiceInfo);
            // A voice created while muted starts muted, matching the voices that already exist.
            lv.Transmit = voiceOn;
            return lv;
        }

        /// <summary>
        /// Linear search over remote voices; returns the first match, or null when the person has
        /// no known voice.
        /// </summary>
        public VoiceInfo GetVoiceInfo(string personId)
        {
            foreach(RemoteVoiceInfo rvi in _voiceClient.RemoteVoiceInfos)
            {
                if(personId == rvi.PlayerId)
                {
                    return rvi.Info;
                }
            }

            return null;
        }

        // Implement debug features
        public void LogError(string fmt, params object[] args)
        {
            Debug.LogError(fmt);
        }
        public void LogWarning(string fmt, params object[] args)
        {
            Debug.LogWarning(fmt);
        }
        public void LogInfo(string fmt, params object[] args)
        {
            // Info and debug messages are written only when WalkieSettings.Instance.DebugInfo is
            // set.
            if (WalkieSettings.Instance.DebugInfo)
                Debug.Log(fmt);
        }
        public void LogDebug(string fmt, params object[] args)
        {
            if (WalkieSettings.Instance.DebugInfo)
                Debug.Log(fmt);
        }

        // Serialize helper functions
        public bool SupportsArraySegmentSerialization => false;

        #endregion

        //////////////////////////////////////////////////////////////////////////////////////
        #region IWalkieToggle

        public void SendVoicesInfo(VoiceInfo voiceInfo)
        {
            // Stored before sending, because SendFrameThreaded drops every frame until this is
            // non-null.
            myVoiceInfo = voiceInfo;
            if (_network != null)
            {
                _network.SendVoiceInfo(voiceInfo);
            }
            else
                Debug.LogError("Trying to send voice info without a network");

            // Update the audio wrapper to that as well we don't keep recreating LocalVoices
            port.audio.SetFormat(voiceInfo.channels, voiceInfo.samplingRate);
        }

        /// <summary>
        /// Holds at most four captured frames between Update calls.
        /// </summary>
        LocalVoiceHistory localVoiceHistory = new LocalVoiceHistory(4);
        public void OnLocalFrameThreaded(object data)
        {
            if (data is float[] frame)
            {
                localVoiceHistory.Add(frame);
            }
        }

        public void SendFrameThreaded(object content)
        {
            // No frames go out before this client's voice info has been published.
            if (myVoiceInfo == null)
            {
                return;
            }

            var myid = port.deviceid;
            // The whole frame object is serialized and sent tagged with this device's id;
            // DeserializePacket is the matching reader.
            var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var ms = new System.IO.MemoryStream())
            {
                bf.Serialize(ms, content);
                var bytes = ms.ToArray();
                _network.SendVoice(myid, bytes);
            }
        }

        public void SendFrame(object content)
        {
            throw new NotImplementedException();
        }

        #endregion

        //////////////////////////////////////////////////////////////////////////////////////
        #region Network Management

        private void OnAudioFrameThreaded(string playerId, byte voiceId, float[] frame, object localUserObject)
        {
            // Called from VoiceWork on a worker thread; the frame goes to a per-player channel,
            // "ws_WalkieFrameT_" followed by the player id.
            port.msg.SendSafe("ws_WalkieFrameT_" + playerId, frame);
        }

        private void OnVoiceRemoved(string id)
        {
            _voiceClient.removePlayerVoices(id);
        }
        private void OnVoiceInfo(string playerId, VoiceInfo info)
        {
            // The decoder learns the format first; then listeners on "ws_WalkieInfo_" plus the
            // player id are told.
            _voiceClient.onVoiceInfo(playerId, info);

            port.msg.Send("ws_WalkieInfo_" + playerId, info);
        }

        public object DeserializePacket(byte[] data) // IVoiceFrontend
        {
            using (var ms = new System.IO.MemoryStream(data, false))
            {
                var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The binder rejects any type outside the allowed set before it is instantiated.
                bf.Binder = new PrimitiveOnlyBinder();
                return bf.Deserialize(ms);
            }
        }

        private sealed class PrimitiveOnlyBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Accepts a type only if it resolves, lives in the same core assembly as object,
                // and is a primitive, string or array of primitives. For example float[] passes,
                // while any other class makes BindToType throw SerializationException, which
                // propagates out of Deserialize.
                Type t = Type.GetType(typeName + ", " + assemblyName, false);
                if (t != null && t.Assembly == typeof(object).Assembly &&
                    (t.IsPrimitive || t == typeof(string) || (t.IsArray && t.GetElementType().IsPrimitive)))
                    return t;
                throw new SerializationException("Type not allowed in voice packet: " + typeName);
            }
        }

        private void OnVoiceThreaded(string id, byte[] data)
        {
            // Data is queued before the job is scheduled, so VoiceWork.Run finds it when it drains
            // this player's queue.
            _voiceClient.EnqueueVoiceWork(id, data);
            port.RunWork(new VoiceWork(id));
        }

        private void OnLevels(string id, WalkieLevels levels)
        {
            port.msg.Send("ws_WalkieLevel_" + id, levels);
        }

        /// <summary>
        /// Computes the mean absolute value, RMS and peak magnitude in one pass. For {0.5, -0.5,
        /// 0}: sumAbs 1 gives absAvg 0.333, sumSq 0.5 gives rms √0.1667 ≈ 0.408, and peak is 0.5. A
        /// null array gives default levels; an empty array divides 0 by 0, giving NaN averages.
        /// </summary>
        public static WalkieLevels AnalyzeMonoSignal(float[] samples)
        {
            if (samples == null)
                return new WalkieLevels();

            WalkieLevels levels = new WalkieLevels();

            float sumAbs = 0f;
            float sumSq = 0f;
            float peak = 0f;

            for (int i = 0; i < samples.Length; i++)
            {
                float x = samples[i];
                float ax = x < 0f ? -x : x;

                sumAbs += ax;
                sumSq += x * x;
                if (ax > peak) peak = ax;
            }

            levels.absAvg = sumAbs / samples.Length;
            levels.rms = (float)Math.Sqrt(sumSq / samples.Length);
            levels.peak = peak;
            return levels;
        }

        #endregion
    }
}
