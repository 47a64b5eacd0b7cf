// Stand-in for UnityEngine's physics queries and components (Physics, Collider, BoxCollider, SphereCollider,
// CapsuleCollider, MeshCollider, Rigidbody, RaycastHit, LayerMask): the queries are computed over the enabled
// colliders of active objects (box, sphere, capsule exactly; mesh colliders by their triangles). The only simulation
// is a non-kinematic body moving by its velocity and spin (slowed by its drag) each physics step; no gravity, no contacts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => StandIn.Layers.Name(layer);
        public static int NameToLayer(string layerName) => StandIn.Layers.Index(layerName);
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            var mask = 0;
            foreach (var n in layerNames) { var l = NameToLayer(n); if (l != -1) mask |= 1 << l; }
            return mask;
        }
    }

    [Serializable]
    public struct RaycastHit
    {
        internal Collider colliderValue;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; internal set; }
        public Collider collider => colliderValue;
        public Rigidbody rigidbody => colliderValue != null ? colliderValue.attachedRigidbody : null;
        public Transform transform => colliderValue != null ? (rigidbody != null ? rigidbody.transform : colliderValue.transform) : null;
    }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Unlike Unity, where reading material clones the shared material so this collider gets
        /// its own copy, this stub returns the shared material itself. It creates and stores a new
        /// one only when none is set, so edits made through it reach every collider that shares
        /// that material.
        /// </summary>
        public PhysicMaterial material { get => sharedMaterial ??= new PhysicMaterial(); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => gameObject != null ? gameObject.GetComponentInParent<Rigidbody>() : null;
        internal bool Live => this && enabled && gameObject.activeInHierarchy;

        // world-space axis-aligned bounds; a disabled collider has empty bounds
        public Bounds bounds => Live ? WorldBounds() : new Bounds();
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!Live || !Hit(ray, maxDistance, out hitInfo)) return false;
            hitInfo.colliderValue = this;
            return true;
        }
        internal virtual bool Hit(Ray ray, float maxDistance, out RaycastHit hit) { hit = default; return false; }

        // the point of the collider nearest to a position (the position itself when inside)
        public Vector3 ClosestPoint(Vector3 position) => Closest(position);
        internal virtual Vector3 Closest(Vector3 p) => WorldBounds().ClosestPoint(p);

        internal static bool Finish(Transform t, Ray ray, Vector3 localPoint, Vector3 localNormal, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var wp = t.TransformPoint(localPoint);
            var d = Vector3.Dot(wp - ray.origin, ray.direction);
            if (d < 0 || d > maxDistance) return false;
            hit.point = wp;
            hit.normal = t.worldToLocalMatrix.transpose.MultiplyVector(localNormal).normalized;
            hit.distance = d;
            hit.triangleIndex = -1;
            return true;
        }
        internal static Ray ToLocal(Transform t, Ray ray)
        {
            var m = t.worldToLocalMatrix;
            var r = new Ray(m.MultiplyPoint3x4(ray.origin), Vector3.zero);
            r.direction = m.MultiplyVector(ray.direction);
            return r;
        }
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds WorldBounds() => Renderer.TransformBounds(new Bounds(center, size), transform.localToWorldMatrix);
        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var local = ToLocal(transform, ray);
            var box = new Bounds(center, size);
            if (box.Contains(local.origin) || !box.IntersectRay(local, out var t)) return false;
            var p = local.GetPoint(t);
            var rel = p - center;
            var half = size * 0.5f;
            var n = Vector3.zero;
            float best = float.MaxValue;
            for (var i = 0; i < 3; i++)
            {
                var gap = Math.Abs(Math.Abs(rel[i]) - Math.Abs(half[i]));
                if (gap < best) { best = gap; n = Vector3.zero; n[i] = rel[i] >= 0 ? 1 : -1; }
            }
            return Finish(transform, ray, p, n, maxDistance, out hit);
        }
        internal override Vector3 Closest(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            return transform.TransformPoint(new Bounds(center, size).ClosestPoint(local));
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius => radius * MaxAbs(transform.lossyScale);
        internal override Bounds WorldBounds() => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2f);
        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!Physics.RaySphere(ray, WorldCenter, WorldRadius, out var t)) return false;
            var p = ray.GetPoint(t);
            if (t > maxDistance) return false;
            hit.point = p; hit.normal = (p - WorldCenter).normalized; hit.distance = t; hit.triangleIndex = -1;
            return true;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            var d = p - WorldCenter;
            return d.magnitude <= WorldRadius ? p : WorldCenter + d.normalized * WorldRadius;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1; // 0 x, 1 y, 2 z

        internal (Vector3 a, Vector3 b, float r) World()
        {
            var s = transform.lossyScale;
            var axis = Vector3.zero; axis[direction] = 1;
            float r = radius * Math.Max(Math.Abs(s[(direction + 1) % 3]), Math.Abs(s[(direction + 2) % 3]));
            var half = Math.Max(0f, height * 0.5f * Math.Abs(s[direction]) - r);
            var c = transform.TransformPoint(center);
            var dir = transform.TransformDirection(axis).normalized;
            return (c - dir * half, c + dir * half, r);
        }
        internal override Bounds WorldBounds()
        {
            var (a, b, r) = World();
            var bb = new Bounds(a, Vector3.one * r * 2f);
            bb.Encapsulate(new Bounds(b, Vector3.one * r * 2f));
            return bb;
        }
        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var (a, b, r) = World();
            if (Physics.SegmentDistance(a, b, ray.origin) < r) return false;
            var best = float.MaxValue;
            Vector3 normal = Vector3.zero;
            foreach (var c in new[] { a, b })
                if (Physics.RaySphere(ray, c, r, out var t) && t < best) { best = t; normal = (ray.GetPoint(t) - c).normalized; }
            // the cylinder between the two caps
            var axis = b - a;
            var len = axis.magnitude;
            if (len > 1e-6f)
            {
                var u = axis / len;
                var oc = ray.origin - a;
                var dPerp = ray.direction - u * Vector3.Dot(ray.direction, u);
                var oPerp = oc - u * Vector3.Dot(oc, u);
                float qa = Vector3.Dot(dPerp, dPerp), qb = 2 * Vector3.Dot(dPerp, oPerp), qc = Vector3.Dot(oPerp, oPerp) - r * r;
                var disc = qb * qb - 4 * qa * qc;
                if (qa > 1e-12f && disc >= 0)
                {
                    var t = (-qb - (float)Math.Sqrt(disc)) / (2 * qa);
                    var along = Vector3.Dot(ray.GetPoint(t) - a, u);
                    if (t >= 0 && along >= 0 && along <= len && t < best) { best = t; var p = ray.GetPoint(t); normal = (p - (a + u * along)).normalized; }
                }
            }
            if (best == float.MaxValue || best > maxDistance) return false;
            hit.point = ray.GetPoint(best); hit.normal = normal; hit.distance = best; hit.triangleIndex = -1;
            return true;
        }
        internal override Vector3 Closest(Vector3 p)
        {
            var (a, b, r) = World();
            var s = Physics.ClosestOnSegment(a, b, p);
            var d = p - s;
            return d.magnitude <= r ? p : s + d.normalized * r;
        }
    }

    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// convex is stored but never read. Raycasts always test a mesh collider against its
        /// triangles, whereas Unity tests a convex mesh collider against its convex hull.
        /// </summary>
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices | MeshColliderCookingOptions.UseFastMidphase;
        internal override Bounds WorldBounds() => sharedMesh ? Renderer.TransformBounds(sharedMesh.bounds, transform.localToWorldMatrix) : new Bounds(transform.position, Vector3.zero);

        // the nearest front-facing triangle, as Unity reports by default
        internal override bool Hit(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!sharedMesh) return false;
            var local = ToLocal(transform, ray);
            var v = sharedMesh.vertices;
            var best = float.MaxValue;
            int bestTri = -1, triBase = 0;
            var bestNormal = Vector3.zero;
            for (var s = 0; s < sharedMesh.subMeshCount; s++)
            {
                var tris = sharedMesh.GetTriangles(s);
                for (var i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 p0 = v[tris[i]], p1 = v[tris[i + 1]], p2 = v[tris[i + 2]];
                    var n = Vector3.Cross(p1 - p0, p2 - p0);
                    if (Vector3.Dot(n, local.direction) >= 0) continue;
                    if (Physics.RayTriangle(local, p0, p1, p2, out var t, out var bu, out var bv) && t < best)
                    { best = t; bestTri = triBase + i / 3; bestNormal = n; }
                }
                triBase += tris.Length / 3;
            }
            if (bestTri < 0 || !Finish(transform, ray, local.GetPoint(best), bestNormal, maxDistance, out hit)) return false;
            hit.triangleIndex = bestTri;
            return true;
        }
    }

    // cloth is simulated by the physics engine; none runs here
    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
    }


    // the body's state is kept for the code that reads it back; a non-kinematic body moves by its velocity
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        // one physics step
        internal void Step(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) return;
            velocity *= Mathf.Clamp01(1f - drag * dt);
            angularVelocity *= Mathf.Clamp01(1f - angularDrag * dt);
            if (velocity != Vector3.zero) position += velocity * dt;
            if (angularVelocity != Vector3.zero) rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity.normalized) * rotation;
        }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            var triggers = q != QueryTriggerInteraction.Ignore; // the project setting "queries hit triggers" is on by default
            foreach (var g in Scene.gameObjects.ToArray())
            {
                if (!g || !g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                foreach (var c in g.components.ToArray())
                    if (c is Collider col && col.Live && (triggers || !col.isTrigger)) yield return col;
            }
        }

        static List<RaycastHit> Hits(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var result = new List<RaycastHit>();
            if (ray.direction == Vector3.zero) return result;
            foreach (var c in Colliders(layerMask, q))
                if (c.Raycast(ray, out var h, maxDistance)) result.Add(h);
            return result;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Hits(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Count > 0;
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Hits(ray, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
        // as in Unity, the results are not sorted
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Hits(ray, maxDistance, layerMask, queryTriggerInteraction);
            var n = Math.Min(hits.Count, results.Length);
            for (var i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, queryTriggerInteraction).Any(c => SegmentToCollider(c, start, end) <= radius);

        // mesh cooking happens in the physics engine: nothing to prepare here
        public static void BakeMesh(int meshID, bool convex) { }

        // distance from a segment to a (convex) collider, by alternating closest points
        static float SegmentToCollider(Collider c, Vector3 a, Vector3 b)
        {
            var p = (a + b) * 0.5f;
            var best = float.MaxValue;
            for (var i = 0; i < 16; i++)
            {
                var q = c.Closest(p);
                var s = ClosestOnSegment(a, b, q);
                var d = (q - s).magnitude;
                if (d < best - 1e-6f) best = d; else break;
                p = s;
            }
            return Math.Min(best, Math.Min((c.Closest(a) - a).magnitude, (c.Closest(b) - b).magnitude));
        }

        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            var l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }
        internal static float SegmentDistance(Vector3 a, Vector3 b, Vector3 p) => (ClosestOnSegment(a, b, p) - p).magnitude;

        // the entry distance of a ray into a sphere; a ray starting inside does not hit
        internal static bool RaySphere(Ray ray, Vector3 c, float r, out float t)
        {
            t = 0;
            var oc = ray.origin - c;
            var b = Vector3.Dot(oc, ray.direction);
            var cc = Vector3.Dot(oc, oc) - r * r;
            if (cc < 0) return false;
            var disc = b * b - cc;
            if (disc < 0) return false;
            t = -b - (float)Math.Sqrt(disc);
            return t >= 0;
        }

        // Möller–Trumbore; t is along the (unnormalised) ray direction
        internal static bool RayTriangle(Ray ray, Vector3 p0, Vector3 p1, Vector3 p2, out float t, out float u, out float v)
        {
            t = u = v = 0;
            Vector3 e1 = p1 - p0, e2 = p2 - p0;
            var pv = Vector3.Cross(ray.direction, e2);
            var det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) < 1e-12f) return false;
            var inv = 1f / det;
            var tv = ray.origin - p0;
            u = Vector3.Dot(tv, pv) * inv;
            if (u < 0 || u > 1) return false;
            var qv = Vector3.Cross(tv, e1);
            v = Vector3.Dot(ray.direction, qv) * inv;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, qv) * inv;
            return t >= 0;
        }
    }
}

namespace UnityEngine.StandIn
{
    // The project's layer names (Unity keeps them in the project settings): the built-in ones, and what a host sets.
    public static class Layers
    {
        static readonly string[] names = new string[32];
        static Layers() { Reset(); }
        public static void Reset()
        {
            Array.Clear(names, 0, names.Length);
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
        }
        public static void Set(int layer, string name) => names[layer] = name;
        public static string Name(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
        public static int Index(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(names, name);
    }
}
