// Stand-in for Unity's built-in primitives (GameObject.CreatePrimitive): the same shapes and sizes as Unity's meshes
// (cube 1, sphere diameter 1, capsule/cylinder 2 high, plane 10x10, quad 1x1), with the colliders Unity adds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material defaultMaterial;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            if (!defaultMaterial) defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = defaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshOf(type); break;
            }
            return go;
        }

        static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var m) && m) return m;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var (normal, up) in new[] { (Vector3.forward, Vector3.up), (Vector3.back, Vector3.up), (Vector3.up, Vector3.back), (Vector3.down, Vector3.forward), (Vector3.right, Vector3.up), (Vector3.left, Vector3.up) })
                    {
                        var right = Vector3.Cross(normal, up);
                        Quad(v, n, uv, t, normal * 0.5f, right, up, normal);
                    }
                    break;
                case PrimitiveType.Quad:
                    Quad(v, n, uv, t, Vector3.zero, Vector3.right, Vector3.up, Vector3.back);
                    break;
                case PrimitiveType.Plane:
                    for (var z = 0; z <= 10; z++)
                        for (var x = 0; x <= 10; x++) { v.Add(new Vector3(5 - x, 0, 5 - z)); n.Add(Vector3.up); uv.Add(new Vector2(x / 10f, z / 10f)); }
                    for (var z = 0; z < 10; z++)
                        for (var x = 0; x < 10; x++) { int i = z * 11 + x; t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 }); }
                    break;
                // Here the sphere is 17 rows of 25 vertices, 425 in all, and the capsule and
                // cylinder come from the same 24-segment lathe. Their vertex counts and order
                // therefore differ from Unity's built-in meshes; Unity's sphere, for example, has
                // 515 vertices.
                case PrimitiveType.Sphere:
                    Lathe(v, n, uv, t, 16, a => (0.5f * Mathf.Sin(a * Mathf.PI), -0.5f * Mathf.Cos(a * Mathf.PI), new Vector2(Mathf.Sin(a * Mathf.PI), -Mathf.Cos(a * Mathf.PI))));
                    break;
                case PrimitiveType.Capsule:
                    // two hemispheres of radius 0.5 joined by a cylinder 1 high
                    Lathe(v, n, uv, t, 16, a =>
                    {
                        var ang = a * Mathf.PI;
                        var off = a < 0.5f ? -0.5f : 0.5f;
                        return (0.5f * Mathf.Sin(ang), -0.5f * Mathf.Cos(ang) + off, new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang)));
                    }, true);
                    break;
                case PrimitiveType.Cylinder:
                    Lathe(v, n, uv, t, 1, a => (0.5f, a * 2f - 1f, Vector2.right));
                    foreach (var y in new[] { -1f, 1f })
                    {
                        var c = v.Count;
                        v.Add(new Vector3(0, y, 0)); n.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(0.5f, 0.5f));
                        for (var i = 0; i <= 20; i++)
                        {
                            var ang = i * 2 * Mathf.PI / 20;
                            v.Add(new Vector3(0.5f * Mathf.Cos(ang), y, 0.5f * Mathf.Sin(ang))); n.Add(new Vector3(0, y, 0)); uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
                        }
                        for (var i = 0; i < 20; i++) t.AddRange(y > 0 ? new[] { c, c + i + 2, c + i + 1 } : new[] { c, c + i + 1, c + i + 2 });
                    }
                    break;
            }
            m = new Mesh { name = type.ToString() };
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            meshes[type] = m;
            return m;
        }

        // a face of 1x1 centred on c, facing `normal` (clockwise seen from the front, as Unity winds)
        static void Quad(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, Vector3 c, Vector3 right, Vector3 up, Vector3 normal)
        {
            var i = v.Count;
            v.Add(c - right * 0.5f - up * 0.5f); v.Add(c + right * 0.5f - up * 0.5f); v.Add(c - right * 0.5f + up * 0.5f); v.Add(c + right * 0.5f + up * 0.5f);
            for (var k = 0; k < 4; k++) n.Add(normal);
            uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0)); uv.Add(new Vector2(0, 1)); uv.Add(new Vector2(1, 1));
            t.AddRange(new[] { i, i + 3, i + 1, i + 3, i, i + 2 });
        }

        // a surface of revolution about y: profile(a) for a in 0..1 gives (radius, height, normal in the profile plane)
        static void Lathe(List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t, int rings, Func<float, (float r, float y, Vector2 nrm)> profile, bool doubleMiddle = false)
        {
            const int segments = 24;
            var start = v.Count;
            var rows = new List<float>();
            for (var r = 0; r <= rings; r++) { var a = (float)r / rings; if (doubleMiddle && r == rings / 2) rows.Add(a - 1e-4f); rows.Add(a); }
            foreach (var a in rows)
            {
                var (radius, y, nrm) = profile(a);
                for (var s = 0; s <= segments; s++)
                {
                    var ang = s * 2 * Mathf.PI / segments;
                    float cx = Mathf.Cos(ang), cz = Mathf.Sin(ang);
                    v.Add(new Vector3(radius * cx, y, radius * cz));
                    n.Add(new Vector3(nrm.x * cx, nrm.y, nrm.x * cz).normalized);
                    uv.Add(new Vector2((float)s / segments, a));
                }
            }
            for (var r = 0; r < rows.Count - 1; r++)
                for (var s = 0; s < segments; s++)
                {
                    int i = start + r * (segments + 1) + s, j = i + segments + 1;
                    t.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
                }
        }
    }
}
