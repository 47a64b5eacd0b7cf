/*
 * Abstract base component for tool UI builders; it runs in edit mode as well as in play mode.
 */
using UnityEngine;

namespace Wild.VRUI
{
    [ExecuteAlways]
    public abstract class ToolUIBuilder : MonoBehaviour
    {
        protected ToolUIBuilder() {}
    }
}
