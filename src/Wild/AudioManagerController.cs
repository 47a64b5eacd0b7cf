/*
 * Connects the audio settings view on the same GameObject to the audio device layer and the
 * message bus. Awake gives the view its selection callbacks, fills the device dropdowns, and
 * refills them whenever the device set changes. Start and OnDestroy add and remove the bus
 * listeners. Choosing an input sends a request instead of switching directly, and the focused
 * entry follows the device name reported back on ws_mise. Level readings arrive on a channel for
 * this device, are converted by AudioSignal, and are drawn each frame with a peak-hold decay while
 * the panel is shown.
 */
using System;
using System.Collections.Generic;
using Port;
using Port.Msg;
//using Serializer;
using UnityEngine;
using UnityEngine.Assertions;
using Wild.Audio;

namespace Wild
{
    public class AudioManagerController : WildspaceComponent
    {
        private int currentOutputId = -1;
        private int currentInputId = -1;

        private IAudioManagerReciever vc;
        private AudioSource audioSource;
        private readonly AudioSignal signal = new AudioSignal();

        // the thing that is currently displayed when the engine properly reports a level.
        public bool showingManager;
        private float currentInputLevel;
        private float displayInputLevel;

        /// <summary>
        /// Holds the input names the dropdown was last built from; a dropdown index is a position
        /// in this array.
        /// </summary>
        private NameMapping inputMapping;

        /// <summary>
        /// Keeps one array of device names, so an index from an older list can be resolved by name
        /// against a newer list. Every lookup returns -1 or null when the index or the name is
        /// absent.
        /// </summary>
        public class NameMapping
        {
            private string[] previous;
            public NameMapping (string[] previous)
            {
                this.previous = previous;
            }
            public int Index(string name) 
            {
                return Array.IndexOf(previous, name);
            }
            public string Find(int index)
            {
                if (index < 0 || index >= previous.Length) return null;
                return previous[index];
            }
            /// <summary>
            /// Maps an index in the stored list to the same name in next. For example, with
            /// previous {A,B} and next {B,C}, previdx 1 gives B and previdx 0 gives null.
            /// </summary>
            public string Translate(int previdx, string[] next)
            {
                if (previdx < 0 || previdx >= previous.Length) return null;
                var nextidx = Array.IndexOf(next, previous[previdx]);
                if (nextidx < 0 || nextidx >= next.Length) return null;
                return next[nextidx];
            }
        }

        // Register myself as the component to handle audio management duties.
        void Awake()
        {
            // vc must be fetched first, because LoadDeviceList below already calls into it.
            vc = gameObject.GetComponent<IAudioManagerReciever>();            

            vc.OnInputSelected = SelectInputDevice;
            vc.OnOutputSelected = SelectOutputDevice;
            audioSource = gameObject.GetComponent<AudioSource>();

            LoadDeviceList();
            port.msg.Add<string>("ws_mise", OnMicrophoneCreated);

            WildAudioWrapper.RegisterDevicesChangedHandler(LoadDeviceList);

        }

        void Start()
        {     
            // The panel starts hidden, so Update skips the meter until OnShowSettings opens it.
            showingManager = false;
            vc.ToggleView(showingManager);
                        
            // Levels are read from a channel suffixed with this device's id.
            port.msg.Add<WalkieLevels>("ws_WalkieLevel_" + port.deviceid, OnWalkieLevel);
            port.msg.Add<bool>("ws_show_settings", OnShowSettings);
        }

        private void OnDestroy()
        {
            port.msg.Remove<bool>("ws_show_settings", OnShowSettings);
            port.msg.Remove<WalkieLevels>("ws_WalkieLevel_" + port.deviceid, OnWalkieLevel);
            port.msg.Remove<string>("ws_mise", OnMicrophoneCreated);
            WildAudioWrapper.UnRegisterDevicesChangedHandler(LoadDeviceList);
        }


        // My views update doesn't really work off the standard frame update so this is how I just tell it to update the levels.
        void Update()
        {
            if (!showingManager) return;

            // Animation about peak and decay
            if (currentInputLevel > displayInputLevel)
            {
                displayInputLevel = currentInputLevel;
            }
            // The held peak decays by 5% per frame and snaps to 0 below 0.01. From 1.0 this takes
            // about 90 frames (0.95^90 is about 0.0099).
            if (displayInputLevel > 0.01f)
            {
                displayInputLevel = displayInputLevel * 0.95f;
            }
            else
            {
                displayInputLevel = 0;
            }

            vc.ShowInputLevels(displayInputLevel);
        }

        private void OnMicrophoneCreated(string devicename)
        {
            OnInputChanged(devicename);
            // Clears the last reading so it cannot raise the held peak again after the device
            // changes.
            currentInputLevel = 0;
        }

        public void LoadDeviceList()
        {
            List<AudioDeviceInfo> inputDevices = new List<AudioDeviceInfo>();
            foreach (var d in WildAudioWrapper.inputs)
            {
                inputDevices.Add(new AudioDeviceInfo(d, AudioDeviceInfo.AudioType.INPUT));
            }

            List<AudioDeviceInfo> outputDevices = new List<AudioDeviceInfo>();

            // The selected name must be read from the old mapping before it is replaced below, so
            // the selection can be restored by name in the rebuilt list.
            string prev = null;
            if (inputMapping != null && currentInputId >= 0)
            {
                prev = inputMapping.Find(currentInputId);
            }

            // Only input devices are listed; outputDevices stays empty.
            vc.DisplayDevices(inputDevices, outputDevices);
            inputMapping = new NameMapping(WildAudioWrapper.inputs);
            // If the previously selected device is gone, OnInputChanged logs a warning and leaves
            // currentInputId unchanged.
            if (prev != null)
            {
                OnInputChanged(prev);
            }
        }

        public void ToggleView()
        {
            SetView(!showingManager);
        }

        private void OnShowSettings(bool enable)
        {
            showingManager = enable;
            vc.ToggleView(showingManager);
        }

        public void HideView()
        {
            SetView(false);
        }

        private void SetView(bool show)
        {
            // showingManager is not changed here. Only OnShowSettings, which listens on the same
            // channel, sets it and toggles the view.
            if (show != showingManager)
            {
                // Initiate the change by telling a server
                port.msg.Send("ws_show_settings", show);
            }
        }


        public void SetPushToTalkSetting(bool ptt)
        {
            port.msg.Send("ws_pushTalkSetting", ptt);
        }


        public void TestOutput()
        {
            audioSource.Play();
        }

        public void SelectInputDevice(int i)
        {
            // The dropdown index is resolved by name against the current device array. If the list
            // changed since it was shown, this yields the matching device or null.
            var d = inputMapping.Translate(i, WildAudioWrapper.inputs);
            if (string.IsNullOrEmpty(d))
            {
                Debug.LogWarning("Selecting invalid input for source index: " + i);
                return;
            }
            // The switch is only requested; the dropdown refocuses when the device name comes back
            // on ws_mise.
            port.msg.Send("ws_reqsetmic", d);
        }

        public void SelectOutputDevice(int i)
        {
            // Only the chosen output index is recorded; nothing is sent.
            if (this.currentOutputId == i)
            {
                return;
            }
            this.currentOutputId = i;
        }

        void OnInputChanged(string devicename)
        {
            var i = inputMapping.Index(devicename);
            if (i < 0)
            {
                Debug.LogWarning("Unable to determine device id of: " + devicename);
                return;
            }
            currentInputId = i;
            vc.FocusInput(i);
        }

        // Called when wildspace gave up the latest audio level reading. Grabs the incoming value and displays it next frame.
        private void OnWalkieLevel(WalkieLevels levels)
        {
            currentInputLevel = signal.LogFromAudio(levels.peak);
        }

        public void CalibrateAR()
        {
            port.msg.Send("ws_Ar_Mode", ARMode.Calibrate);
            // Hides the panel by the same message round as the other view changes.
            SetView(false);
        }
    }
}
