/*
 * Asset, made from the Create menu under Wild/UIPanelStyle, holding a panel's cursor size and
 * sprite, button colours per state, and button hover offset and audio strings. UIPanelVC reads
 * cursorStyle at Start and uses buttonHaptics.maxHoverOffset as the cursor's local z.
 */
using UnityEngine;

namespace Wild
{
    [CreateAssetMenu(menuName = "Wild/UIPanelStyle")]
    public class UIPanelStyle : ScriptableObject
    {
        [System.Serializable]
        public struct ButtonHaptics
        {
            [Header("Hover Properties")]
            public bool enableHoverOffset;
            public float maxHoverOffset;
            [Header("Audio Properties")]
            public string audioHover;
            public string audioPress;
            public string audioRelease;
        }
        [System.Serializable]
        public struct ButtonStyle
        {
            public Color idleBG;
            public Color hoveredBG;
            public Color selectedBG;

            public Color idleFG;
            public Color hoveredFG;
            public Color selectedFG;
        }
        [System.Serializable]
        public struct CursorStyle
        {
            public Vector2 size;
            public Sprite cursor;
        }

        /// <summary>
        /// The 32x32 default becomes the cursor's sizeDelta in UIPanelVC.Start.
        /// </summary>
        public CursorStyle cursorStyle = new CursorStyle()
        {
            size = new Vector2(32, 32)
        };
        /// <summary>
        /// All six colours default to white.
        /// </summary>
        public ButtonStyle buttonStyle = new ButtonStyle()
        {
            idleBG = new Color(1, 1, 1),
            hoveredBG = new Color(1, 1, 1),
            selectedBG = new Color(1, 1, 1),

            idleFG = new Color(1, 1, 1),
            hoveredFG = new Color(1, 1, 1),
            selectedFG = new Color(1, 1, 1),
        };
        public ButtonHaptics buttonHaptics = new ButtonHaptics()
        {
            enableHoverOffset = false,
            maxHoverOffset = 0f,
            audioHover = string.Empty,
            audioPress = string.Empty,
            audioRelease = string.Empty,
        };
    }
}
