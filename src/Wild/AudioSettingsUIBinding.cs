/*
 * Connects the audio settings panel's widgets to the view and controller that the context supplies
 * under the key "AUDS", and removes those links again. Bind wires the read side (device list,
 * selected index, mute state, level meter) only if the view is found. It wires the write side and
 * a test-sound button only if the controller is found as well. Unbind clears every link whatever
 * Bind managed, so it can follow a partial Bind.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Wild
{
    /// <summary>
    /// Mapping DropDown to MixTone signal
    /// </summary>
    internal class AudioSettingsUIBinding : UIViewBinder
    {
        [SerializeField, Header("VC Binding References")]
        private DropdownVC inputDeviceNames;
        [SerializeField]
        private ScrollRectVC inputDeviceNamesScrollVC;
        [SerializeField]
        private CheckboxVC inputDeviceMuted;
        [SerializeField]
        private UIPanelButtonVC playTestSound;
        [SerializeField]
        private MeterVC inputDeviceLevel;
        private IPersonController personController;

        private IAudioSettingsView settingsView;
        private IAudioSettingsController settingsController;
        private AudioSource testbuttonAudioSource;
        public override void Bind(IUIViewContext context)
        {
            if (context.TryGetView<IAudioSettingsView>("AUDS", out settingsView))
            {
                inputDeviceNames.ViewList = settingsView.inputDeviceNames;
                inputDeviceNames.ViewIndex = settingsView.inputDeviceIndex;
                inputDeviceMuted.View = settingsView.inputDeviceMuted;
                inputDeviceLevel.View = settingsView.inputDeviceLevel;

                // The controller is looked up only inside the view branch, so the write side is
                // never bound without the read side.
                if (context.TryGetController<IAudioSettingsController>("AUDS", out settingsController))
                {
                    inputDeviceNames.ControllerIndex = settingsController.inputDeviceIndex;
                    inputDeviceMuted.Controller = settingsController.inputDeviceMuted;

                    // The AudioSource is created on each Bind and destroyed in Unbind; Unbind
                    // treats a non-null source as the sign that the click listener was added.
                    testbuttonAudioSource = playTestSound.gameObject.AddComponent<AudioSource>();
                    testbuttonAudioSource.playOnAwake = false;
                    testbuttonAudioSource.clip = WildspaceController.Instance.globalAssets.testAudioSound;
                    playTestSound.onClick.AddListener(PlayTestSound);
                }
            }
            context.TryGetController<IPersonController>("SELF", out personController);
            // The scroll view is bound in every case; it is told only whether a "SELF" person
            // controller was found.
            inputDeviceNamesScrollVC.Bind(personController != null);
        }
        public override void Unbind()
        {
            inputDeviceNamesScrollVC.UnBind();
            inputDeviceNames.ViewList = null;
            inputDeviceNames.ViewIndex = null;
            inputDeviceMuted.View = null;
            inputDeviceLevel.View = null;

            inputDeviceNames.ControllerIndex = null;
            inputDeviceMuted.Controller = null;
            if (testbuttonAudioSource != null)
            {
                playTestSound.onClick.RemoveListener(PlayTestSound);
                Destroy(testbuttonAudioSource);
            }
        }
        private void PlayTestSound()
        {
            if (testbuttonAudioSource != null)
            {
                testbuttonAudioSource.Play();
            }
        }
    }
}
