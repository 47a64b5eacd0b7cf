/*
 * Declares ExportRequestMode, in which Space is zero and Comments is one.
 */
using Sketchup.Interop;
using Sketchup.Unity;
using UnityEngine;
using WildMath;

namespace Wild {
    public enum ExportRequestMode { Space = 0, Comments };
}
