// Stand-in for the Highlighting System asset's Highlighter: keeps the highlight state the code sets
// (constant highlight on/off with its colour and fade time, occluder); drawing the outline is rendering.
using UnityEngine;

namespace HighlightingSystem
{
    public class Highlighter : MonoBehaviour
    {
        public bool occluder;
        public bool constant { get; private set; }
        public Color constantColor { get; private set; } = Color.cyan;
        public float transitionTime { get; private set; }

        public void ConstantOn(Color color, float time = 0.25f) { constantColor = color; transitionTime = time; constant = true; }
        public void ConstantOff(float time = 0.25f) { transitionTime = time; constant = false; }
    }
}
