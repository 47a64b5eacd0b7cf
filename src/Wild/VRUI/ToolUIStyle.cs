/*
 * Asset holding the fonts, materials, text sizing, and the button and icon colors for each state.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace Wild.VRUI
{
    [CreateAssetMenu(fileName = "NewToolUIStyle", menuName = "Wild/Tool UI Style")]
    public class ToolUIStyle : ScriptableObject
    {
        public TMP_FontAsset buttonFont;

        [Tooltip("")]
        public Material fontMaterialPreset;

        [Tooltip("Material assigned to buttons")]
        public Material buttonMaterial;

        /// <summary>
        /// Keeps values saved under the old field name spriteMaterial.
        /// </summary>
        [Tooltip("Material assigned to icon renderers")]
        [FormerlySerializedAs("spriteMaterial")]
        public Material iconMaterial;

        [Tooltip("Aspect of the box fit for text.")]
        public float textAspect;

        public float fontScale;

        [Tooltip("Color of the button in the idle state")]
        public Color idleColor;

        [Tooltip("Color of the button in the toggled state")]
        public Color focusedColor;

        [Tooltip("Color of the icon in the toggled state")]
        public Color iconFocusedColor;

        [Tooltip("Color of the button in the highlighted/selected state")]
        public Color highlightColor;

        [Tooltip("Color of icon sprite in the highlighted/selected state")]
        public Color iconHighlightColor;
        /// <summary>
        /// Used for disabled buttons, and iconInactiveColor below for disabled icons; both outrank
        /// the selected and focused colors.
        /// </summary>
        public Color inactiveColor;
        public Color iconInactiveColor;

        [Tooltip("Color of the icon in the idle state")]
        public Color iconIdleColor = Color.white;
    }
}
