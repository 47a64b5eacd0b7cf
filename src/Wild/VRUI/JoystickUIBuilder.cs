/*
 * Concrete tool UI builder that adds nothing to its abstract base.
 */
using UnityEngine;

namespace Wild.VRUI
{
    internal sealed class JoystickUIBuilder : ToolUIBuilder
    {
        
    }
}
