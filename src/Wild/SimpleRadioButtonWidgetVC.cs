/*
 * Radio button that shows icon text, a sprite and a color, and marks its selected state by
 * toggling a highlight object. The owning group sets Index, or Awake sets it from the sibling
 * position. ControllerSelect, usually wired to the button press, raises WantsSelection with that
 * index for the group to validate.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    internal class SimpleRadioButtonWidgetVC : RadioButtonWidgetVC
    {
        [SerializeField]
        private TextMeshProUGUI iconText;
        [SerializeField]
        private Image iconImage;
        [SerializeField]
        private GameObject highlight;
    
        /// <summary>
        /// If Index is never set, selection requests carry UInt32.MaxValue, which
        /// RadioGroupVC.ControllerSetValue rejects and logs.
        /// </summary>
        uint index = UInt32.MaxValue;

        public override event Action<uint> WantsSelection;

        public override string IconText {
            set {
                iconText.text = value;
            }
        }

        public override Sprite IconSprite {
            set {
                iconImage.sprite = value;
            }
        }
        public override Color IconColor {
            set {
                iconImage.color = value;
            }
        }
        public override uint Index {
            set {
                index = value;
            }
        }
        public override bool Selected {
            set {
                // With no highlight reference the call is skipped, so buttons without one show no
                // selected state.
                highlight?.SetActive(value);
            }
        }
	
        public void ControllerSelect() {
            WantsSelection?.Invoke(index);
        }
    }
}
