/*
 * Declares two highlight states, with Focused as zero and so the default, and Selected as one.
 */
using UnityEngine;
using Wild;

namespace Wild
{
    public enum HighlightState
    {
        Focused = 0,
        Selected = 1
    }
}
