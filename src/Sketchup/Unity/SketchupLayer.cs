/*
 * Holds a layer's name and an integer index in a plain struct.
 */
using UnityEngine;
using UnityEngine.UI;
using Sketchup.Interop;

namespace Sketchup.Unity
{
    public struct SketchupLayerInfo
    {
        public string name;
        public int srcIndex;
    }
}
