/*
 * Implements the audio settings view as a Unity UI panel. Two TextMeshPro dropdowns list device
 * names, a row of images acts as a level meter, and a toggle mirrors the push-to-talk setting.
 * Dropdown changes go out through callbacks the controller assigns, and ShowInputLevels,
 * FocusInput and ToggleView are called back the other way. The file also holds the device
 * descriptor passed to DisplayDevices, and AudioSignal, which turns a linear peak gain into a
 * meter value that starts at 0.
 */
using System;
using System.Collections.Generic;
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.UI;
using TMPro;

namespace Wild
{
    public class AudioManagerUIVC : WildspaceComponent, IAudioManagerReciever
    {
        private int audioLvl = -1;
        private Image[] audioLvlImages = new Image[12];

        public GameObject viewHolder;

        public RectTransform audioLevelHolder;

        public TMPro.TMP_Dropdown inputDeviceList;
        public TMPro.TMP_Dropdown outputDeviceList;

        public Toggle pushToTalkToggle;

        /// <summary>
        /// These are write-only from outside. While one is left null, a dropdown change is ignored
        /// by the ?.Invoke below.
        /// </summary>
        public Action<int> OnInputSelected { private get; set; } = null;
        public Action<int> OnOutputSelected { private get; set; } = null;

        void Awake()
        {
            int i = 0;
            // There is one meter image per child of the holder, in child order; ShowInputLevels
            // lights them from index 0 upward.
            audioLvlImages = new Image[audioLevelHolder.childCount];
            foreach (Transform t in audioLevelHolder)
            {
                audioLvlImages[i] = t.GetComponent<Image>();
                i++;
            }
            this.ShowInputLevels(0);

            port.msg.Add<bool>("ws_pushTalkSetting", OnPushTalkSetting);
        }

        private void OnDestroy()
        {
            port.msg.Remove<bool>("ws_pushTalkSetting", OnPushTalkSetting);
        }

        public void DisplayDevices (List<AudioDeviceInfo> inputDevices, List<AudioDeviceInfo> outputDevices)
        {
            List<TMP_Dropdown.OptionData> inputOptions = new List<TMP_Dropdown.OptionData>();
            foreach (AudioDeviceInfo info in inputDevices)
            {
                inputOptions.Add(new TMP_Dropdown.OptionData(info.deviceName));
            }
            inputDeviceList.ClearOptions();
            inputDeviceList.AddOptions(inputOptions);
            // Removing before adding keeps one listener per dropdown however often the list is
            // redisplayed. Option order equals list order, so the reported value is the device's
            // list index.
            inputDeviceList.onValueChanged.RemoveListener(OnNewInputValue);
            inputDeviceList.onValueChanged.AddListener(OnNewInputValue);


            List<TMP_Dropdown.OptionData> outputOptions = new List<TMP_Dropdown.OptionData>();
            foreach (AudioDeviceInfo info in outputDevices)
            {
                outputOptions.Add(new TMP_Dropdown.OptionData(info.deviceName));
            }
            outputDeviceList.ClearOptions();
            outputDeviceList.AddOptions(outputOptions);
            outputDeviceList.onValueChanged.RemoveListener(OnNewOutputValue);
            outputDeviceList.onValueChanged.AddListener(OnNewOutputValue);
        }

        private void OnNewInputValue(int i)
        {
            OnInputSelected?.Invoke(i);
        }

        private void OnNewOutputValue(int i)
        {
            OnOutputSelected?.Invoke(i);
        }

        public void ShowInputLevels(float delta)
        {
            // For example, 8 images and a delta of 0.25 light 2. Values above 1 light all of them,
            // and a repeated level skips the loop.
            var newLvl = Mathf.RoundToInt(delta * audioLvlImages.Length );

            if(audioLvl != newLvl)
            {
                audioLvl = newLvl;
                for(int i=0; i < audioLvlImages.Length; i++)
                {
                    audioLvlImages[i].enabled = (i<audioLvl);
                }
            }
        }

        public void ToggleView(bool show)
        {
            // Each open or close refreshes the toggle from the saved per-user setting.
            if(pushToTalkToggle!=null)
                pushToTalkToggle.isOn = PlayerController.GetSavedPushTalkSetting(port.userid);

            this.viewHolder.SetActive(show);
        }

        public void FocusInput(int i)
        {
            this.inputDeviceList.value = i;
        }

        public void FocusOutput(int i)
        {
            this.outputDeviceList.value = i;
        }


        void OnPushTalkSetting(bool on)
        {
            if (pushToTalkToggle != null)
                pushToTalkToggle.isOn = on;
        }

        
    }

    public class AudioDeviceInfo
    {
        public enum AudioType
        {
            INPUT,
            OUTPUT,
            UNKOWN
        };

        public AudioType audioType;
        public string deviceName;
        public AudioDeviceInfo(string name, AudioType type)
        {
            this.deviceName = name;
            this.audioType = type;
        }
    }

    public class AudioSignal
    {
        /// <summary>
        /// This is the floor of the meter: gains at or below -30 dB map to 0.
        /// </summary>
        const float MinDb = -30f;
        const float MaxDb = 100f;

        private readonly float minDb;
        private readonly float maxDb;
        private readonly float rangeDb;
        private readonly float dbScale;


        public AudioSignal()
        {
            this.minDb = MinDb;
            this.maxDb = MaxDb;
            this.rangeDb = maxDb - minDb;
            // dbScale = 1 / (-30 / 20) = -2/3, so LogFromAudio returns 1 + (2/3)·log10(gain).
            this.dbScale = 1 / (minDb / 20);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public float LogFromAudio(float gain)
        {
            // Gains under 0.01 (-40 dB) return 0 without taking the logarithm.
            if (gain < 0.01f)
                return 0;

            // P = 20 * Log10(gain);
            // P/20 = Log10(gain);
            // 10^(p/20) = gain;

            var x = 1- dbScale * Mathf.Log10(gain);

            // Worked values: gain 1 gives 1, gain 0.1 gives 1/3, and gain 0.0316 (-30 dB) gives 0.
            // Gains above 1 give values above 1, which the meter shows with every bar lit.
            if (x <= 0) return 0;
            return x;
        }
    }
}
