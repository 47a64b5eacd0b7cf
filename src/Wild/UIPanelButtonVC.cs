/*
 * Panel button whose colors, hover depth, sounds and rumble come from a UIPanelStyle asset. Visual
 * state follows a fixed priority: selected beats hovered, and hovered beats idle. Hovering moves
 * the hover transform along local z by the style's offset. Pointer enter, down and click each play
 * a sound and rumble, and click also invokes onClick. A second Bind overload registers the facet
 * under an exact id, with no context and no pointer ability.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Wild
{
    class UIPanelButtonVC : UIButtonBaseElementVC
    {
        [SerializeField]
        [Header("Style Properties")]
        UIPanelStyle style;
        [SerializeField]
        Image bgImage;
        [SerializeField]
        Image fgImage;
        [SerializeField]
        TextMeshProUGUI fgText;

        [SerializeField]
        [Header("Hover Properties")]
        Transform hoverTransformOverride = null;
        Transform hoverTransform;
        /// <summary>
        /// Resting local z captured in Start; hover offsets are added to it.
        /// </summary>
        float startHoverDepth;

        [Header("Event Properties")]
        public UIPanelButtonEvent onClick;
        public UIPanelButtonHoverEvent onHover;
        
        
        [Serializable]
        public class UIPanelButtonEvent : UnityEvent {}
        [Serializable]
        public class UIPanelButtonHoverEvent : BoolEvent {}

        bool selected = false;
        bool hovered = false;

        public bool Selected {
            get {
                return selected;
            }
            set {
                if (selected != value) {
                    selected = value;
                    // Only real changes redraw, so setting the same value repeatedly costs
                    // nothing.
                    UpdateVisuals();
                }
            }
        }

        protected override void Start() {
            if (hoverTransformOverride == null) {
                hoverTransform = transform;
            }
            else {
                hoverTransform = hoverTransformOverride;
            }
            // Capturing depth here means a button moved after Start still uses its old resting
            // depth.
            startHoverDepth = hoverTransform.localPosition.z;
            UpdateVisuals();
        }
        
        void SetBG(Color c) {
            if (bgImage) {
                bgImage.color = c;
            }
        }

        void SetFG(Color c) {
            if (fgImage) {
                fgImage.color = c;
            }
            if (fgText) {
                fgText.color = c;
            }
        }

        void SetHoverOffset(float offset) {
            if (hoverTransform == null) {
                return;
            }
            // The hover offset is applied only when the style enables it; colors change either
            // way.
            if (style.buttonHaptics.enableHoverOffset) {
                var localPosition = hoverTransform.localPosition;
                localPosition.z = offset;
                hoverTransform.localPosition = localPosition;

            }
        }

        public override bool Hovered {
            set {
                if (hovered != value) {
                    hovered = value;
                    UpdateVisuals();
                    // onHover receives the new value and fires only on real changes, driven by the
                    // focus counting in the base class.
                    onHover.Invoke(hovered);
                }
            }
        }
        
        void UpdateVisuals()
        {
            // Without a style nothing is drawn, so Selected or Hovered may be set before one is
            // assigned.
            if (!style)
            {
                return;
            }
            if (selected)
            {
                // The selected branch leaves the hover depth unchanged, so a button selected while
                // hovered stays raised.
                SetBG(style.buttonStyle.selectedBG);
                SetFG(style.buttonStyle.selectedFG);
            }
            else if (hovered)
            {
                SetBG(style.buttonStyle.hoveredBG);
                SetFG(style.buttonStyle.hoveredFG);
                // Example: resting z 0 and maxHoverOffset -5 move it to z -5.
                SetHoverOffset(startHoverDepth + style.buttonHaptics.maxHoverOffset);
            }
            else
            {
                SetBG(style.buttonStyle.idleBG);
                SetFG(style.buttonStyle.idleFG);
                SetHoverOffset(startHoverDepth);
            }
        }

        protected override void OnPointerEnter(UIPointerEventData eventData) {
            
            // Unlike UpdateVisuals, these handlers assume style and the global controller exist.
            AudioLibrary.PlaySound(
                WildspaceController.Instance.globalAssets.audioLibrary,
                style.buttonHaptics.audioHover, transform.position);
            eventData.Rumble(150f);
        }

        protected override void OnPointerExit(UIPointerEventData eventData) {
        }

        protected override void OnClick(UIPointerEventData eventData) {
            
            // onClick listeners run before the release sound plays.
            onClick?.Invoke();
            AudioLibrary.PlaySound(
                WildspaceController.Instance.globalAssets.audioLibrary,
                style.buttonHaptics.audioRelease, transform.position);
            eventData.Rumble(150f);
        }

        protected override void OnPointerDown(UIPointerEventData eventData)
        {
            AudioLibrary.PlaySound(
                WildspaceController.Instance.globalAssets.audioLibrary,
                style.buttonHaptics.audioPress, transform.position);
            eventData.Rumble(150f);
        }
        
        public void Bind(string id, IFacetRegistry facetRegistry) {
            // Throws where the base Bind only logs, and the given id is used as is, with no
            // context prefix.
            if (!String.IsNullOrEmpty(facetId)) {
                throw new Exception("Facet already bound");
            }
            facetId = id;
            facetRegistry.RegisterFacet(this);
        }
    
        public void Unbind(IFacetRegistry facetRegistry) {
            // No bound check here, so calling it when unbound unregisters anyway.
            facetRegistry.UnregisterFacet(this);
            facetId = null;
        }
    }
}
