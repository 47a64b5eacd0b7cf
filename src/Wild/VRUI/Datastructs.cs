/*
 * Serializable description structs for tool UI. A button carries a name, text, a sprite, a prefab,
 * a tweak tag and a tooltip id, and a mode groups a name with an array of buttons.
 */
using System;
using UnityEngine;

namespace Wild.VRUI {
    [Serializable]
    public struct ToolUIButtonDesc {
        public string name;
        public string text;
        public Sprite sprite;
        public GameObject prefab;
        public string tweakTag;
		public string tooltipLocalizedId;
    }

    [Serializable]
    public struct ToolUIModeDesc {
        public string modeName;
        public ToolUIButtonDesc[] buttons;
    }

}
