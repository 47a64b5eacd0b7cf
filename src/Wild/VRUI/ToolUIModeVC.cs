/*
 * Holds the icons that make up one tool UI mode.
 */
using UnityEngine;

namespace Wild.VRUI
{
    public class ToolUIModeVC : MonoBehaviour
    {
        public ToolUIIconVC[] icons;

    }
}
