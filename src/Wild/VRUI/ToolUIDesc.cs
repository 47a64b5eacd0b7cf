/*
 * Asset that describes a tool UI: whether to include the base buttons, and its modes.
 */
using UnityEngine;

namespace Wild.VRUI
{
    [CreateAssetMenu(fileName = "NewToolUIDescription", menuName = "Wild/Tool UI Description")]
    public class ToolUIDesc : ScriptableObject
    {
        /// <summary>
        /// Hides the inherited Object.name with a separate serialized string.
        /// </summary>
        public new string name; // preview, not-used for functional purposes

        [Tooltip("Include the base buttons")]
        public bool baseUI;

        public ToolUIModeDesc[] modes;
    }
}
