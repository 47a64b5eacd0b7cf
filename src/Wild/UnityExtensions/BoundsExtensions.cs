/*
 * Writes the eight corners of an axis-aligned Bounds into a caller-supplied array with at least
 * eight entries; entries i and i+4 are opposite corners, mirrored through the center.
 */
using UnityEngine;

namespace Wild.UnityExtensions {
    public static class BoundsExtensions {
        public static void Corners(this Bounds bounds, Vector3[] corners) {
            var center = bounds.center;
            var extent = bounds.extents;
            var ex = new Vector3(-extent.x, extent.y, extent.z);
            var ey = new Vector3(extent.x, -extent.y, extent.z);
            var ez = new Vector3(-extent.x, -extent.y, extent.z);

            corners[0] = center + extent;
            corners[1] = center + ex;
            corners[2] = center + ey;
            corners[3] = center + ez;
            corners[4] = center - extent;
            corners[5] = center - ex;
            corners[6] = center - ey;
            corners[7] = center - ez;
        }
    }
}
