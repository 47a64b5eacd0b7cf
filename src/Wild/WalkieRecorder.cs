/*
 * Owns the local microphone capture for a player and exposes it to the audio settings UI. On Start
 * it picks a microphone, opens it through WildAudioWrapper and registers a LocalVoice with
 * WalkieManager. Update reopens the device whenever the requested microphone differs from the open
 * one and the app is not paused. The nested AudioSettingsAdapter, registered as "AUDS", tracks the
 * device list, the selected index, the mute state and the input level. It publishes the audio
 * settings under player data key "As" when they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Port;
using static Port.Msg.Router;
using UnityEngine;
using Wild;
using Wild.Audio;
using Wild.Voice;
using Voice = Wild.Voice;
using Jalvofen;

namespace Wild
{
    [DisallowMultipleComponent]
    public class WalkieRecorder : WildspaceComponent
    {
        /// <summary>
        /// Echo-cancellation flag passed to OpenInputStream each time a device is opened.
        /// </summary>
        private static ConfigBool configDesktopAEC = Config.RegisterBool("Config.Audio.DesktopAEC", true, "Enable echo cancellation on desktop");

        /// <summary>
        /// When set, this clip replaces the microphone as the voice source, looping if
        /// LoopAudioClip is true.
        /// </summary>
        [SerializeField]
        private AudioClip AudioClip;
        [SerializeField]
        private bool LoopAudioClip = true;

        /// <summary>
        /// PlayerPrefs key holding the last microphone opened successfully.
        /// </summary>
        const string SavedMicKey = "ws_mic";

        /// <summary>
        /// lastMicrophone is the device currently open (empty when none, paused or failed);
        /// nextMicrophone is the requested one. Any difference makes Update reopen.
        /// </summary>
        private string lastMicrophone;
        private string nextMicrophone;
        /// <summary>
        /// Set after a successful open and consumed by the next Update, which calls AnnouncePerson
        /// once.
        /// </summary>
        private bool needsAnnounce;
        /// <summary>
        /// While paused, Update does not try to reopen the microphone.
        /// </summary>
        private bool audioPaused;
        private AudioSettingsAdapter audioSettingsAdapter;
        /// <summary>
        /// Kept so OnDestroy removes the handler from the same per-device channel it was added to.
        /// </summary>
        private string levelsChannel;

        ///////////////////////////////////////////////////////////////////////////////////////////////
        // Public interface
        ///////////////////////////////////////////////////////////////////////////////////////////////
        public bool transmit
        {
            // Transmit and detect pass through to the current LocalVoice, which is the Dummy voice
            // until a device opens.
            get
            {
                return _voice.Transmit;
            }
            set
            {
                _voice.Transmit = value;
            }
        }

        public bool detect
        {
            get
            {
                return _voice.VoiceDetector.On;
            }
            set
            {
                _voice.VoiceDetector.On = value;
            }
        }

        public bool voiceDetectorCalibrating => _voice.VoiceDetectorCalibrating;
        public VoiceDetector voiceDetector => _voice.VoiceDetector;

        /// True if recorder exced threshold in transmit and above duration,
        public bool isTransmitting => _voice.IsTransmitting;

        public LevelMeter levelMeter => _voice.LevelMeter;


        private void Awake()
        {
            // Built first, because its constructor throws when no PlayerController sits on the
            // same GameObject; "ws_voice" is the channel WalkieManager toggles on.
            audioSettingsAdapter = new AudioSettingsAdapter(this, port.msg.GetChannel("ws_voice"));
            audioSettingsAdapter.SetInputDeviceNames(WildAudioWrapper.inputs);

            // Toggle announcements drive mute display; the per-device level channel, fed by
            // LocalVoiceHistory, drives the level meter.
            port.msg.Add<bool>("ws_WalkieToggle", audioSettingsAdapter.OnWalkieToggle);

            levelsChannel = "ws_WalkieLevel_" + port.deviceid;
            port.msg.Add<WalkieLevels>(levelsChannel, audioSettingsAdapter.OnWalkieLevels);

            WildspaceController.Instance.RegisterInterface("AUDS", audioSettingsAdapter);

            WildAudioWrapper.RegisterDevicesChangedHandler(OnDevicesChanged);
        }

        private void Start()
        {
            // The initial device is opened right away; later requests only change nextMicrophone
            // and are applied by Update.
            nextMicrophone = ChooseInitialMicrophone();

            InitializeVoice();

            port.msg.Add<string>("ws_reqsetmic", OnRequestSetMicrophone);
        }
        private void OnDestroy()
        {
            port.msg.Remove<string>("ws_reqsetmic", OnRequestSetMicrophone);

            // Passing null removes the current voice from the client.
            SetVoice(null);

            WildAudioWrapper.UnRegisterDevicesChangedHandler(OnDevicesChanged);

            port.msg.Remove<bool>("ws_WalkieToggle", audioSettingsAdapter.OnWalkieToggle);
            port.msg.Remove<WalkieLevels>(levelsChannel, audioSettingsAdapter.OnWalkieLevels);
            WildspaceController.Instance.UnregisterInterface("AUDS");
        }

        private void OnApplicationPause(bool pause)
        {
            audioPaused = pause;

            // Swapping to Dummy closes the device, and clearing lastMicrophone makes Update reopen
            // nextMicrophone after the pause ends.
            if (pause)
            {
                SetVoice(Voice.LocalVoice.Dummy);
                lastMicrophone = string.Empty;
            }
        }

        void Update()
        {
            if(!audioPaused && lastMicrophone != nextMicrophone)
            {
                InitializeVoice();
            }

            if (needsAnnounce)
            {
                needsAnnounce = false;

                // Announced from Update, at most once per frame, after a device opened
                // successfully.
                port.AnnouncePerson();
            }
        }

        private void InitializeVoice()
        {
            // With no input devices the current voice is left unchanged.
            if (WildAudioWrapper.inputs.Length < 1)
            {
                // Built in macOS player doesn't provide microphones
                return;
            }

            WalkieSettings settings = WalkieSettings.Instance;

            Application.RequestUserAuthorization(UserAuthorization.Microphone);

            IAudioStream<float> audio;

            // Using the Builtin Microphone
            bool aec = configDesktopAEC.Value;
            bool voiceDetection = settings.VoiceDetection;
            int samplingRate = (int)settings.OptimalSamplingRate;
            int numChannels = 0;

            if (AudioClip == null)
            {
                // Recorded before opening. On failure both names are reset to empty, so Update
                // stops retrying until a new device is requested.
                lastMicrophone = nextMicrophone;

                // Closes the current device before opening another.
                SetVoice(Voice.LocalVoice.Dummy); // Close current mic
                var deviceStream = WildAudioWrapper.OpenInputStream(nextMicrophone, samplingRate, (int)settings.FrameDuration, aec);

                if (!deviceStream.Enabled)
                {
                    Debug.Log("Walkie: Failed setting recorder's microphone device to " + nextMicrophone);
                    string errMsg = "Unable to access microphone " + nextMicrophone;

                    nextMicrophone = lastMicrophone = string.Empty;
                    port.msg.Send("WS_ShowSnackbar", new SnackbarOptions(errMsg, 2f, 0f, false, false, null, null, SnackbarOptions.SnackbarType.Error));
                    return;
                }

                // The choice is saved and announced on "ws_mise" only after the device opened.
                PlayerPrefs.SetString(SavedMicKey, nextMicrophone);
                port.msg.Send("ws_mise", nextMicrophone);

                audio = deviceStream;
                numChannels = deviceStream.Channels;
                needsAnnounce = true;

                audioSettingsAdapter.SetInputDeviceByName(nextMicrophone);
            }
            else
            {
                lastMicrophone = nextMicrophone;

                // Clip source: no device opens, nothing is saved and no announce is scheduled.
                audio = new AudioClipWrapper(AudioClip);
                numChannels = AudioClip.channels;
                if (LoopAudioClip)
                    ((AudioClipWrapper)audio).Loop = true;
            }

            // Sampling rate, frame duration and bitrate come from settings; channels come from the
            // actual source.
            VoiceInfo newVInfo = new VoiceInfo(samplingRate, numChannels, (int)settings.FrameDuration, settings.Bitrate);

            // CreateLocalVoice applies the manager's current toggle state, which the saved setting
            // below then overrides.
            Voice.LocalVoice mic = WalkieManager.instance.CreateLocalVoice(audio, newVInfo);
            SetVoice(mic);

            voiceDetector.On = voiceDetection;
            voiceDetector.Threshold = settings.VoiceDetectionThreshold;

            // Transmission starts off when the saved push-to-talk setting is true, and on
            // otherwise.
            if (_voice != Voice.LocalVoice.Dummy)
            {
                bool detect = PlayerController.GetSavedPushTalkSetting(port.userid);
                
                _voice.Transmit = !detect;
            }
            else
            {
                Debug.LogWarning("Walkie: Cannot Transmit.");
            }
        }

        private void OnRequestSetMicrophone(string device)
        {
            nextMicrophone = device;
        }
        private void OnEnable()
        {
            Application.RequestUserAuthorization(UserAuthorization.Microphone);
        }

        ///////////////////////////////////////////////////////////////////////////////////////////////
        // Voice
        ///////////////////////////////////////////////////////////////////////////////////////////////

        public void VoiceDetectorCalibrate(int durationMs)
        {
            _voice.VoiceDetectorCalibrate(durationMs);
        }

        /// <summary>
        /// Starts as Dummy so the pass-through properties work before any device opens.
        /// </summary>
        Voice.LocalVoice _voice = Voice.LocalVoice.Dummy;
        private void SetVoice(Voice.LocalVoice voice)
        {
            // The old voice removes itself before being replaced; the adapter is given the new
            // voice so its mute view follows it.
            if (_voice != null)
            {
                _voice.RemoveSelf();
            }
            _voice = voice;
            audioSettingsAdapter.SetLocalVoice(voice);
        }

        /// <summary>
        /// Returns null with no devices, else the first name containing "usb" in any case, else the
        /// first device. For example {"Built-in", "USB Mic"} gives "USB Mic".
        /// </summary>
        private static string DefaultMicrophone()
        {
            string[] devices = WildAudioWrapper.inputs;

            if (devices.Length < 1)
                return null;

            string device = null;
            if(device == null)
                device = Array.Find(devices, s => s.ToLower().Contains("usb"));            
            if (!string.IsNullOrEmpty(device))
                return device;

            return devices[0];
        }

        /// <summary>
        /// Prefers the saved microphone only if it is still in the device list; otherwise falls
        /// back to DefaultMicrophone.
        /// </summary>
        private string ChooseInitialMicrophone()
        {
            string[] devices = WildAudioWrapper.inputs;
            string microphone = null;

            string savedMicrophone = PlayerPrefs.GetString(SavedMicKey);
            if (!string.IsNullOrEmpty(savedMicrophone) && devices.Contains(savedMicrophone))
                microphone = savedMicrophone;

            if(string.IsNullOrEmpty(microphone))
            {
                microphone = DefaultMicrophone();
            }

            return microphone;
        }

        private void OnDevicesChanged()
        {
            string[] newDevices = WildAudioWrapper.inputs;

            // Switches to the default only when the open device has disappeared; the settings list
            // is refreshed in every case.
            if(!string.IsNullOrEmpty(lastMicrophone) && !System.Linq.Enumerable.Contains(newDevices, lastMicrophone))
            {
                nextMicrophone = DefaultMicrophone();
            }

            audioSettingsAdapter.SetInputDeviceNames(newDevices);
        }


        ///////////////////////////////////////////////////////////////////////////////////////////////
        // Settings interface
        ///////////////////////////////////////////////////////////////////////////////////////////////

        /// Common setting to support UI implementation
        private class AudioSettingsAdapter : IAudioSettingsView, IAudioSettingsController
        {
            /// <summary>
            /// The adapter backs both the settings view and controller interfaces, delegating
            /// device choice to InputDeviceSelector, mute to VoiceMuteVC and level to
            /// WalkieLevelsView.
            /// </summary>
            private readonly WalkieRecorder recorder;
            private readonly IPlayerOutput playerOutput;
            private readonly InputDeviceSelector inputDeviceSelector;
            private readonly VoiceMuteVC muteVC;

            private readonly AudioSettingsSerializer audioSettingsSerializer = new AudioSettingsSerializer();

            private readonly WalkieLevelsView walkieLevelsView = new WalkieLevelsView();

            /// <summary>
            /// Throws when the recorder has no PlayerController or that controller has no output,
            /// so WalkieRecorder.Awake fails early.
            /// </summary>
            public AudioSettingsAdapter(WalkieRecorder recorder, Channel toggleChannel)
            {
                this.recorder = recorder;
                PlayerController playerController = recorder.GetComponent<PlayerController>();

                if (!playerController)
                {
                    throw new ArgumentException("WalkeRecorder must be part of a PlayerController");
                }

                playerOutput = playerController.GetOutput();

                if (playerOutput == null)
                {
                    throw new InvalidOperationException("PlayerController output is null");
                }

                
                audioSettingsSerializer = new AudioSettingsSerializer();
                inputDeviceSelector = new InputDeviceSelector(recorder, audioSettingsSerializer);
                muteVC = new VoiceMuteVC(toggleChannel);
            }

            /// <summary>
            /// One selector object serves as the list view, the index view and the index
            /// controller.
            /// </summary>
            public IListView<string> inputDeviceNames => inputDeviceSelector;
            public IUIntView inputDeviceIndex => inputDeviceSelector;

            IUIntController IAudioSettingsController.inputDeviceIndex => inputDeviceSelector;
            IBoolController IAudioSettingsController.inputDeviceMuted => muteVC;
            public IBoolView inputDeviceMuted => muteVC;

            public IFloatView inputDeviceLevel => walkieLevelsView;

            public void SetLocalVoice(Voice.LocalVoice voice)
            {
                muteVC.LocalVoice = voice;
            }

            /// <summary>
            /// Publishes "As" only when the selected index actually changed.
            /// </summary>
            public void SetInputDeviceByName(string deviceName)
            {
                if (inputDeviceSelector.UpdateDeviceByName(deviceName))
                {
                    playerOutput.UpdateData("As", audioSettingsSerializer);
                }
            }
            /// <summary>
            /// UpdateDeviceList always returns true, so every list refresh republishes "As".
            /// </summary>
            public void SetInputDeviceNames(string[] names)
            {
                if (inputDeviceSelector.UpdateDeviceList(names))
                {
                    playerOutput.UpdateData("As", audioSettingsSerializer);
                }
            }
            /// <summary>
            /// The mute view hears every toggle, but "As" is republished only when the stored mute
            /// flag flips.
            /// </summary>
            public void OnWalkieToggle(bool on)
            {
                muteVC.OnWalkieToggle(on);

                bool isMuted = !on;

                if(audioSettingsSerializer.inmute != isMuted)
                {
                    audioSettingsSerializer.inmute = isMuted;
                    playerOutput.UpdateData("As", audioSettingsSerializer);
                }
            }

            public void OnWalkieLevels(WalkieLevels levels)
            {
                walkieLevelsView.OnWalkieLevels(levels);
            }

            /// <summary>
            /// An index equal to the list count marks no valid selection.
            /// </summary>
            private class InputDeviceSelector : IListView<string>, IUIntView, IUIntController
            {
                private readonly WalkieRecorder walkieRecorder;
                private readonly AudioSettingsSerializer audioSettingsSerializer;

                private uint deviceIndex;

                private Action onDeviceListChanged;
                private Action<uint> onDeviceIndexChanged;

                public InputDeviceSelector(
                    WalkieRecorder walkieRecorder,
                    AudioSettingsSerializer audioSettingsSerializer)
                {
                    this.walkieRecorder = walkieRecorder;
                    this.audioSettingsSerializer = audioSettingsSerializer;
                }

                /// <summary>
                /// Keeps the same device selected across list changes. For example, old {"A","B"}
                /// with index 1 and new {"B","C"} gives idx 0, a change, so the new index is 0. If
                /// "B" is gone, idx is -1 and the index becomes 2, the new count, which is also
                /// reported as a change.
                /// </summary>
                public bool UpdateDeviceList(string[] devices)
                {
                    List<string> inDevices = audioSettingsSerializer.indevs;

                    bool wasValidIndex = deviceIndex < inDevices.Count;
                    int idx = -1;
                    if (deviceIndex < inDevices.Count)
                    {
                        idx = Array.IndexOf(devices, inDevices[(int)deviceIndex]);
                    }

                    inDevices.Clear();
                    inDevices.AddRange(devices);

                    bool haveValidIndex = idx >= 0;
                    uint newIndex = (uint)(haveValidIndex ? idx : devices.Length);
                    bool changedForSure = haveValidIndex != wasValidIndex || idx != deviceIndex;

                    deviceIndex = newIndex;

                    // List listeners fire on every refresh; index listeners fire only when the
                    // selection changed.
                    onDeviceListChanged?.Invoke();

                    if (changedForSure)
                    {
                        onDeviceIndexChanged?.Invoke(newIndex);
                        audioSettingsSerializer.indev = (int)newIndex;
                    }

                    return true;
                }

                /// <summary>
                /// An unknown name maps to the list count (no selection); the return value tells
                /// whether the index changed.
                /// </summary>
                public bool UpdateDeviceByName(string name)
                {
                    List<string> inDevices = audioSettingsSerializer.indevs;
                    int idx = inDevices.IndexOf(name);
                    uint newIndex = (uint)(idx >= 0 ? idx : inDevices.Count);

                    if (deviceIndex != newIndex)
                    {
                        deviceIndex = newIndex;
                        audioSettingsSerializer.indev = (int)newIndex;
                        onDeviceIndexChanged?.Invoke(newIndex);
                        return true;
                    }

                    return false;
                }

                // IListView<string>
                public string this[int index] => audioSettingsSerializer.indevs[index];
                public int Count => audioSettingsSerializer.indevs.Count;

                // IUIntView
                public uint Value
                {
                    get => deviceIndex;
                    // Does not set the index itself; it requests the device, and the index updates
                    // once InitializeVoice opens it and calls SetInputDeviceByName. Out-of-range
                    // values are ignored.
                    set
                    {
                        List<string> inDevices = audioSettingsSerializer.indevs;
                        if (value < inDevices.Count)
                        {
                            walkieRecorder.OnRequestSetMicrophone(inDevices[(int)value]);
                        }
                    }
                }

                /// <summary>
                /// Explicit implementations let the two same-named OnChanged events go to separate
                /// delegates.
                /// </summary>
                event Action IListView<string>.OnChanged
                {
                    add => onDeviceListChanged += value;
                    remove => onDeviceListChanged -= value;
                }
                event Action<uint> IUIntView.OnChanged
                {
                    add => onDeviceIndexChanged += value;
                    remove => onDeviceIndexChanged -= value;
                }
            }

            /// <summary>
            /// Mute is the inverse of Transmit; with no voice the state counts as unmuted.
            /// </summary>
            private class VoiceMuteVC : IBoolView, IBoolController
            {
                private readonly Channel toggleVoiceChannel;

                public VoiceMuteVC(Channel toggleVoiceChannel)
                {
                    this.toggleVoiceChannel = toggleVoiceChannel;
                }

                private LocalVoice localVoice;
                public LocalVoice LocalVoice
                {
                    set
                    {
                        if (localVoice != value)
                        {
                            // Raises OnChanged only when the old and new voices differ in mute
                            // state.
                            bool prevMuted = localVoice != null ? !localVoice.Transmit : false;

                            localVoice = value;

                            bool currMuted = value != null ? !value.Transmit : false;

                            if(prevMuted != currMuted)
                            {
                                OnChanged?.Invoke(currMuted);
                            }
                        }
                    }
                }

                /// <summary>
                /// Toggle announcements carry the transmit state, so mute is its inverse.
                /// </summary>
                public void OnWalkieToggle(bool on)
                {
                    OnChanged?.Invoke(!on);
                }

                // IBoolView
                public bool Value
                {
                    get => localVoice != null ? !localVoice.Transmit : false; // We track mute, so we need to invert
                    set => throw new NotImplementedException("Can't set mute directly.  Please use Toggle");
                }
                public event Action<bool> OnChanged;

                /// <summary>
                /// Sends on "ws_voice"; WalkieManager flips its state and broadcasts
                /// "ws_WalkieToggle", which returns here through OnWalkieToggle.
                /// </summary>
                public void Toggle() => toggleVoiceChannel.Send();
            }
        }
    }
}
