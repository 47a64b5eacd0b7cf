/*
 * Declares the pointer tool's view, adding nothing to ToolVC.
 */
using UnityEngine;
using Port;

namespace Wild
{
    public sealed class PointerToolVC : ToolVC
    {
    }
}
