/*
 * Holds a tool UI's serialized button layouts, mode overlays and axis view, and packs icon
 * references as a layer number plus an overlay index in one integer.
 */
using System;
using UnityEngine;

namespace Wild.VRUI
{
    public class ToolUI2VC : MonoBehaviour
    {

        // This is the max number of buttons a given button layout can have
        // Currently not exceed 4
        public const int kMaxButtons = 4;


        const int ModeUninitialized = -2;
        public const int ModeDisabled = -1;
        ToolUI2PackedState state;
        [SerializeField]
        private ToolUIButtonVCSet[] buttonLayouts;
        public ToolUIButtonVCSet[] ButtonLayouts => buttonLayouts;
        
        [SerializeField]
        protected ToolUIModeVC[] modes;

        public Axis2VC axisVC;


        /// <summary>
        /// Replaces the serialized mode array by reference; Overlays returns that same array.
        /// </summary>
        public void Init(ToolUIModeVC[] modes)
        {
            this.modes = modes;
        }
        
        public ToolUIModeVC[] Overlays => modes;

        // icon layers (IconInfoPacked.Layer) beyond VRToolVC's base ones
        public enum IconsPackedTexture { ToolsIcons = VRToolVC.kUILayer_Base_Count }

        /// <summary>
        /// Layer occupies the top 8 bits and Overlay the low 24, so layer 2 with overlay 5 packs to
        /// 0x02000005. Overlay values wider than 24 bits spill into Layer, since nothing masks
        /// them.
        /// </summary>
        public struct IconInfoPacked
        {
            uint val;
            public IconInfoPacked(uint layer, uint overlay)
            {
                val = layer << 24 | overlay;
            }
            public uint Layer => val >> 24;
            public uint Overlay => val & 0xFFFFFFu;

            /// <summary>
            /// All bits are set, so Empty reads as layer 255 with overlay 0xFFFFFF and differs from
            /// every packing of smaller values.
            /// </summary>
            public static IconInfoPacked Empty = new IconInfoPacked { val = UInt32.MaxValue };

            public static explicit operator int(IconInfoPacked i) => (int)i.val;
            public static explicit operator IconInfoPacked(int v) => new IconInfoPacked { val = (uint)v };
            public static bool operator ==(IconInfoPacked a, IconInfoPacked b) { return a.val == b.val; }
            public static bool operator !=(IconInfoPacked a, IconInfoPacked b) { return a.val != b.val; }
            public override bool Equals(object obj)
            {
                if (obj is IconInfoPacked other)
                {
                    return val == other.val;
                }
                return false;
            }
            public override int GetHashCode()
            {
                return 1835847388 + val.GetHashCode();
            }
        }
    }
}
