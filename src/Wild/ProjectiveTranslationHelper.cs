/*
 * Measures a drag on a plane. Start records a ray's origin, the plane and where the ray hits it.
 * Translation casts a new direction from that same origin and returns the vector from the new hit
 * back to the start hit. angleLimit rejects rays whose absolute dot product with the plane normal
 * is below it, so rays too close to parallel with the plane fail.
 */
using UnityEngine;

namespace Wild
{
    public struct ProjectiveTranslationHelper
    {
        public Vector3 origin;
        public Vector3 startPos;
        public Plane plane;
        public float angleLimit;
        
        public bool Start(Ray ray, Plane plane)
        {
            // On failure the stored origin, plane and start point keep their previous values.
            if (Mathf.Abs(Vector3.Dot(ray.direction, plane.normal)) >= angleLimit && plane.Raycast(ray, out float enter)) {
                origin = ray.origin;
                this.plane = plane;

                startPos = origin + enter * ray.direction;
             
                return true;
            }

            return false;
        }

        // dir would normally be unit length, but doesn't need to be for translation
        public bool Start(Vector3 origin, Vector3 dir, Plane plane)
        {
            return Start(new Ray(origin, dir), plane);
        }

        // dir would normally be unit length, but doesn't need to be for translation
        public bool Translation(Vector3 dir, out Vector3 translation)
        {
            Ray ray = new Ray(origin, dir);
            if (Mathf.Abs(Vector3.Dot(ray.direction, plane.normal)) >= angleLimit && plane.Raycast(ray, out float enter)) {
                Vector3 pos = origin + enter * dir;

                // Points from the current hit back to the start hit; a start at (0,0,0) and a
                // current hit at (2,0,0) give (-2,0,0).
                translation = startPos - pos;
                return true;
            }
            else
            {
                translation = Vector3.zero;
                return false;
            }
        }
    }
}
