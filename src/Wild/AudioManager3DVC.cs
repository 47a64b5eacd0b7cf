/*
 * Drives a 3D audio settings panel. Init connects the input, output and test controls to the
 * person and collects the level-meter images from the holder's children. UpdateData casts each
 * incoming serializer to AudioManagerSerializer and pushes its level and device lists into the
 * meter and the dropdowns. Init must run before UpdateData, because the meter array is only filled
 * there.
 */
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;
using UnityEngine.UI;

namespace Wild
{
    public class AudioManager3DVC : VCComponent
    {
        private int audioLvl = -1;
        private Image[] audioLvlImages = new Image[12];

        [SerializeField] Transform audioLevelHolder;
        [SerializeField] DropdownSwitchVC inputVC;
        [SerializeField] DropdownSwitchVC outputVC;
        [SerializeField] SwitchVC testBtn;

        public override void Init(PersonVC person)
        {
            base.Init(person);
            inputVC.Init(person);
            outputVC.Init(person);
            
            testBtn.Init(person);

            int i = 0;
            // The array gets one image per child of the holder, in child order, and replaces the
            // initial 12 empty slots.
            audioLvlImages = new Image[audioLevelHolder.childCount];
            foreach (Transform t in audioLevelHolder)
            {
                audioLvlImages[i] = t.GetComponent<Image>();
                i++;
            }
            this.SetAudioLevel(0);
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            base.UpdateData(newData);

            AudioManagerSerializer amr = (AudioManagerSerializer)newData;

            SetAudioLevel(amr.audioLevel);
            SetDropdowns(amr.inputs, amr.outputs);            
        }

        void SetAudioLevel(float delta)
        {
            // A level from 0 to 1 becomes a count of lit bars. With 12 images, 0.5 gives 6, which
            // lights indices 0 to 5. audioLvl starts at -1, so the first call always redraws.
            var newLvl = Mathf.RoundToInt(delta * audioLvlImages.Length);

            if (audioLvl != newLvl)
            {
                audioLvl = newLvl;
                for (int i = 0; i < audioLvlImages.Length; i++)
                {
                    audioLvlImages[i].enabled = (i < audioLvl);
                }
            }
        }

        void SetDropdowns(DropdownSwitchSerializer inputs, DropdownSwitchSerializer outputs)
        {
            this.inputVC.UpdateData(inputs);
            this.outputVC.UpdateData(outputs);
        }
    }
}
