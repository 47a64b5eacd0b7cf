/*
 * Builds and owns the render mesh and grab colliders for one sketch stroke. A polyline of points
 * becomes a triangle strip whose vertex pairs carry the stroke direction in tangents and a signed
 * half width in uv. On request the stroke is covered with capsule colliders that merge nearly
 * straight runs. The shader and base material are static and shared; a per-instance material copy
 * and mesh are made, and later destroyed, only when no mesh was assigned in the inspector.
 */
using System;
using UnityEngine;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

namespace Wild
{
    public class SketchMeshView : WildspaceComponent
    {
        /// <summary>
        /// Colliders use twice the half stroke width as radius, so the default 0.01 width gives
        /// radius 0.01.
        /// </summary>
        private const float colliderRadiusScale = 2f;
        private static Material sketchMeshMaterial;
        private static Shader sketchMeshShader;

        private SketchMeshVC vc;

        [SerializeField]
        private GameObject graphics;

        private Colliders collision;

        /// <summary>
        /// True only when Awake created the mesh and material copy, which OnDestroy then destroys.
        /// </summary>
        private bool ownData = false;

        [SerializeField]
        private Mesh sketchMesh;
        [SerializeField]
        private MeshRenderer sketchMeshRenderer;
        [SerializeField]
        private MeshFilter sketchMeshFilter;

        /// <summary>
        /// Positions from the last successful ConstructSketchFromVertices;
        /// AddCollidersToSketch(null) reuses them.
        /// </summary>
        private Vector3[] points;
        public Bounds localBounds;

        public Bounds worldBounds
        {
            get { return collision.worldBounds; }
        }

        private void Awake()
        {
            collision = gameObject.GetComponent<Colliders>();
            collision.makeTriggers = true;

            vc = gameObject.GetComponent<SketchMeshVC>();
            if (!sketchMeshShader)
            {
                sketchMeshShader = Shader.Find("Wild/Sketch");
            }

            if (!sketchMeshMaterial)
            {
                sketchMeshMaterial = new Material(sketchMeshShader);
            }

            // With no serialized mesh, the serialized renderer must be set, since it receives the
            // copied material.
            if (!sketchMesh)
            {
                sketchMeshRenderer.sharedMaterial = new Material(sketchMeshMaterial);
                sketchMeshFilter = graphics.GetOrAddComponent<MeshFilter>();
                sketchMesh = new Mesh();
                sketchMeshFilter.mesh = sketchMesh;
                sketchMesh.MarkDynamic();

                ownData = true;
            }
        }

        /// <summary>
        /// Fewer than two points returns without touching the current mesh or points. Each point
        /// becomes two vertices at the same position, so vCount points give 2·vCount vertices and
        /// (vCount−1)·2 triangles: 3 points give 6 vertices and 12 indices.
        /// </summary>
        internal void ConstructSketchFromVertices(Port.Vec3List verts, Color c)
        {
            if ((verts == null) ||
                (verts.points.Count < 2))
            {
                return;
            }

            int vCount = verts.points.Count;
            int v2Count = vCount * 2;
            int triCount = (vCount - 1) * 2 * 3;
            points = new Vector3[vCount];

            Vector3[] vertices = new Vector3[v2Count];
            Vector4[] normals = new Vector4[v2Count];

            Vector2[] uv1 = new Vector2[v2Count];
            int[] triangles = new int[triCount];

            var v0 = PortSdk.PortVec(verts.points[0]);
            // v0 trails one point behind v1, both starting at the first point, so the direction at
            // point i runs from point i−1 to point i+1, clamped at the ends: for 3 points it is
            // p1−p0, p2−p0, p2−p1.
            var v1 = v0;

            for (int i = 0; i < vCount; ++i)
            {
                points[i] = v1;
                var p2 = PortSdk.PortVec(verts.points[Math.Min(i + 1, vCount - 1)]);

                vertices[2 * i] = vertices[2 * i + 1] = v1;

                // u runs from 0 at the first point to 1 at the last; the pair differs only in the
                // sign of uv.x, plus or minus half the stroke width.
                float u = (float)i / (vCount - 1);
                uv1[2 * i] = new Vector2(-strokeWidth * 0.5f, u);
                uv1[2 * i + 1] = new Vector2(+strokeWidth * 0.5f, u);

                // Coincident neighbours give a zero-length difference, which normalizes to a zero
                // vector.
                Vector3 normal = (p2 - v0).normalized;
                normals[2 * i] = normal;
                normals[2 * i + 1] = normal;

                v0 = v1;
                v1 = p2;
            }

            // Segment i joins pair i (2i, 2i+1) to pair i+1 (2i+2, 2i+3) with triangles (2i, 2i+1,
            // 2i+3) and (2i, 2i+3, 2i+2).
            for (int i = 0; i < vCount - 1; i++)
            {
                triangles[6 * i + 0] = 2 * i + 0;
                triangles[6 * i + 1] = 2 * i + 1;
                triangles[6 * i + 2] = 2 * i + 2 + 1;
                triangles[6 * i + 3] = 2 * i + 0;
                triangles[6 * i + 4] = 2 * i + 2 + 1;
                triangles[6 * i + 5] = 2 * i + 2 + 0;
            }


            sketchMesh.vertices = vertices;
            // The per-vertex direction is stored as tangents, with w left at 0.
            sketchMesh.tangents = normals;
            sketchMesh.uv = uv1;
            sketchMesh.SetIndices(triangles, MeshTopology.Triangles, 0);
            // false keeps the CPU copy of the mesh readable after upload.
            sketchMesh.UploadMeshData(false);
        }

        /// <summary>
        /// Null reuses the points of the last mesh build. New collider objects are added under
        /// graphics on each call; they start enabled only if collision is currently enabled, and
        /// are triggers unless raycast grabbing is configured.
        /// </summary>
        internal void AddCollidersToSketch(Vector3[] verts)
        {
            if (verts == null)
            {
                if (points == null)
                {
                    return;
                }
                verts = points;
            }

            if (verts.Length < 2)
            {
                return;
            }


            var radius = strokeWidth * 0.5f;
            radius *= colliderRadiusScale; // Scale the radius a bit so it's easier to grab

            var makeTriggers = !GrabToolController.configRaycastGrab.Value;

            int iNext;
            for (int i = 0; i < verts.Length - 1; i = iNext)
            {
                var v0 = verts[i];
                // dir is the incoming direction at point i, or the first segment's direction at
                // the start.
                var dir = ((i > 0) ? verts[i] - verts[i - 1] : verts[i + 1] - verts[i]).normalized;

                var v1 = v0;

                var primitive = new GameObject($"sketchCollider{i}");
                primitive.SetLayerRecursively(gameObject.layer);
                primitive.transform.SetParent(graphics.transform, false);

                var capCollider = primitive.AddComponent<CapsuleCollider>();
                capCollider.enabled = _collisionEnabled;
                capCollider.isTrigger = makeTriggers;

                capCollider.radius = radius;

                // Extends the capsule while each later point stays within the dot threshold of dir
                // (about 8 degrees); the first point that turns further ends this capsule and
                // starts the next. If none turns, v1 is the last point and the outer loop ends, so
                // a straight run of any length gets one capsule.
                for (iNext = i + 1; iNext < verts.Length; iNext++)
                {
                    v1 = verts[iNext];
                    const float maxDot = 0.99f;
                    if (Vector3.Dot((v1 - v0).normalized, dir) <= maxDot)
                    {
                        break;
                    }
                }

                PlaceColliderBetweenPoints(capCollider, v0, v1);
            }
        }

        /// <summary>
        /// Given a starting and ending point, place the given collider in the correct transform so it looks connected
        /// </summary>
        /// <param name="capCollider"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        private void PlaceColliderBetweenPoints(CapsuleCollider capCollider, Vector3 p1, Vector3 p2)
        {
            var dir = (p2 - p1).normalized;
            var distanceP1ToP2 = Vector3.Distance(p2, p1);
            // A capsule's height includes both end caps, so adding 2·radius makes the straight
            // part span p1 to p2: p1 (0,0,0), p2 (0,0,1) and radius 0.01 give height 1.02 centred
            // at (0,0,0.5).
            capCollider.height = distanceP1ToP2 + (2.0f * capCollider.radius);
            // Capsules run along local Y by default, so up is rotated onto the segment direction.
            capCollider.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
            capCollider.transform.localPosition = (p1 + p2) * 0.5f;
        }

        internal void SetVertices(Port.Vec3List verts)
        {
            ConstructSketchFromVertices(verts, Color.white);
        }

        /// <summary>
        /// Affects only later mesh and collider builds; existing ones keep the old width.
        /// </summary>
        public void setWidth(float width)
        {
            strokeWidth = width;
        }

        internal void SetColor(Color col)
        {
            // When ownData is true this is the instance's own material copy, so other sketches
            // keep their color.
            sketchMeshRenderer.sharedMaterial.color = col;
        }

        private void OnDestroy()
        {
            if (ownData)
            {
                if (sketchMeshRenderer)
                {
                    Destroy(sketchMeshRenderer.sharedMaterial);
                }
                if (sketchMesh)
                {
                    Destroy(sketchMesh);
                    sketchMesh = null;
                }
            }
        }
        public void SetBounds(Bounds bounds)
        {
            collision.SetBounds(bounds);
        }

        protected bool _collisionEnabled = false;
        /// <summary>
        /// Only a change is applied; colliders created later read _collisionEnabled when they are
        /// made.
        /// </summary>
        public bool collisionEnabled
        {
            set
            {
                if (_collisionEnabled != value)
                {
                    var colliders = graphics.GetComponentsInChildren<Collider>();
                    for (int i = 0; i < colliders.Length; i++)
                    {
                        colliders[i].enabled = value;
                    }
                    _collisionEnabled = value;
                }
            }
        }

        private float strokeWidth = 0.01f;
    }
}
