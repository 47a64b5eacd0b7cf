/*
 * Unity helpers that immediately destroy components of type T, on the object alone or on the
 * object and its children.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public static class SketchupImporterExtensions
    {
        public static void DestroyComponentsInChildrenImmediate<T>(this GameObject obj) where T : UnityEngine.Object {
            // Collects the components first, so destroying them does not disturb the search.
            var l = new List<T>();
            obj.GetComponentsInChildren<T>(l);
            foreach(var m in l)
                UnityEngine.Object.DestroyImmediate(m);
        }

        public static void DestroyComponentImmediate<T>(this GameObject obj) where T : UnityEngine.Object {
            var l = obj.GetComponent<T>();
            if(l)
                UnityEngine.Object.DestroyImmediate(l);
        }
    }
}
