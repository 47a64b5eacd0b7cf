/*
 * Rebuilds a transform's matrix relative to its parent from its local position, rotation and
 * scale.
 */
using UnityEngine;

namespace Wild.UnityExtensions {
    public static class TransformExtensions {
        public static Matrix4x4 LocalMatrix(this Transform t) {
            return Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
        }
    }
}
