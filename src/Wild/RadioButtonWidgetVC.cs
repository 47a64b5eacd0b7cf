/*
 * Abstract button base for IRadioItem: subclasses store the index, raise WantsSelection and show
 * the selected state.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Wild
{
    internal abstract class RadioButtonWidgetVC : ButtonWidgetVC, IRadioItem
    {
        [SerializeField]
        [Header("Properties")]
        public bool useChildIndexValue = false;
        public abstract uint Index { set; }
        public abstract event Action<uint> WantsSelection;
        public abstract bool Selected { set; }

        
        protected override void Awake() {
            base.Awake();
            // The index becomes the sibling position, so the third child under its parent gets
            // index 2.
            if (useChildIndexValue) {
                Index = (uint)(transform.GetSiblingIndex());
            }
        }
    }
}
