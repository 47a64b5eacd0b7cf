/*
 * Keeps a cube GameObject's mesh and colliders in step with eight corner positions. Init must run
 * first: it records the prefab's shared mesh, makes sure a convex MeshCollider and a BoxCollider
 * exist, and starts in the undeformed state. LoadMesh then either returns to that shared mesh and
 * uses the box collider, or writes the corners into a per-object mesh copy and switches to the
 * mesh collider. updateUVs rescales texture coordinates by the object's size, and the collision
 * methods keep at most one of the two colliders enabled.
 */
using UnityEngine;

namespace Wild
{
    //using Rendering;

    public class CubitMesh : WildspaceComponent, ILayerMember
    {
        /// <summary>
        /// The prefab's shared mesh, captured in Init; the undeformed state returns to it, and
        /// updateUVs compares against it to tell whether a private copy is already in use.
        /// </summary>
        private Mesh originalMesh;

        [Header("References")]
        public MeshFilter filter;
        public MeshRenderer ren;
        /// <summary>
        /// Transform whose local space holds the coordinates passed to
        /// LoadMeshFromSpaceCoordinates.
        /// </summary>
        private Transform spaceT;
        private MeshCollider meshCollision;
        private BoxCollider boxCollision;
        /// <summary>
        /// Whichever of the two colliders is in use; UpdateCollision enables only this one, and
        /// only while canCollide is true.
        /// </summary>
        private Collider collision;
        private bool canCollide = true;

        public Mesh sharedMesh => filter.sharedMesh;

        /// <summary>
        /// Hides or shows by toggling the whole GameObject, so its colliders and children go with
        /// it.
        /// </summary>
        public bool visible
        {
            get => gameObject.activeSelf;
            set => gameObject.SetActive(value);
        }

        /// <summary>
        /// The eight corners of a unit cube centered on the origin, in the order set by
        /// SaveBaseCubeVerts; LoadMesh compares incoming corners against these.
        /// </summary>
        public Vector3[] basicCubeVertices { get; private set; }
        /// <summary>
        /// The corners now shown, in the same eight-entry order; after a deforming LoadMesh it is
        /// the caller's own array, not a copy.
        /// </summary>
        public Vector3[] currentVertices { get; private set; }

        public void Init(Transform spaceT)
        {
            this.spaceT = spaceT;
            originalMesh = filter.sharedMesh;

            meshCollision = gameObject.GetComponent<MeshCollider>();
            if (meshCollision == null)
            {
                meshCollision = gameObject.AddComponent<MeshCollider>();
            }

            // When GrabToolController.configRaycastGrab is off, both colliders are made triggers;
            // when it is on they are solid.
            bool raycast = !GrabToolController.configRaycastGrab.Value;
            // Unity only lets a MeshCollider be a trigger when it is convex, so convex is set
            // before isTrigger. It starts disabled because the box collider is the active one
            // after Init.
            meshCollision.convex = true;
            meshCollision.isTrigger = raycast;
            meshCollision.enabled = false;

            boxCollision = gameObject.GetComponent<BoxCollider>();
            if (boxCollision == null)
            {
                boxCollision = gameObject.AddComponent<BoxCollider>();
            }

            boxCollision.isTrigger = raycast;

            collision = boxCollision;

            // The base corners must exist before any LoadMesh call compares against them.
            SaveBaseCubeVerts();
            SetBoxMesh();
        }

        public Bounds GetBounds()
        {
            return ren.bounds;
        }

        /// <summary>
        /// Always the unit cube, even after corners have moved, so callers get the undeformed local
        /// extent.
        /// </summary>
        public Bounds GetLocalBounds()
        {
            // Simplest way to get bounds of a normal cube
            return new Bounds(Vector3.zero, Vector3.one);
        }

        /// <summary>
        /// Indexes currentVertices, so vertI must be 0 to 7; the result follows this object's
        /// position, rotation and scale.
        /// </summary>
        public Vector3 GetVerticePositionWorld(int vertI)
        {
            return transform.TransformPoint(currentVertices[vertI]);
        }

        public Vector3 GetVerticePositionLocal(int vertI)
        {
            return currentVertices[vertI];
        }

        /// <summary>
        /// Corners a to d form the bottom face (y = -0.5) and e to h the top face directly above
        /// them. For example, b is (0.5, -0.5, 0.5) and f is (0.5, 0.5, 0.5). Also resets
        /// currentVertices to this undeformed set.
        /// </summary>
        public Vector3[] SaveBaseCubeVerts()
        {
            float bc = 1;
            float w, h;
            float d = bc; h = bc; w = bc;
            Vector3 a = new Vector3(-w * .5f, -h * .5f, d * .5f);
            Vector3 b = new Vector3(w * .5f, -h * .5f, d * .5f);
            Vector3 c = new Vector3(w * .5f, -h * .5f, -d * .5f);
            Vector3 d2 = new Vector3(-w * .5f, -h * .5f, -d * .5f);
            Vector3 e = new Vector3(-w * .5f, h * .5f, d * .5f);
            Vector3 f = new Vector3(w * .5f, h * .5f, d * .5f);
            Vector3 g = new Vector3(w * .5f, h * .5f, -d * .5f);
            Vector3 h2 = new Vector3(-w * .5f, h * .5f, -d * .5f);

            basicCubeVertices = new Vector3[] { a, b, c, d2, e, f, g, h2 };
            currentVertices = basicCubeVertices;

            return basicCubeVertices;
        }

        /// <summary>
        /// Rewrites the caller's array in place: each point goes from spaceT's local space to world
        /// space, and then into this object's local space, before LoadMesh.
        /// </summary>
        public void LoadMeshFromSpaceCoordinates(Vector3[] vertices, bool hasPaintColor)
        {
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = transform.InverseTransformPoint(spaceT.TransformPoint(vertices[i]));
            }

            LoadMesh(vertices, hasPaintColor);
        }

        public void LoadMesh(Vector3[] vertices, bool hasPaintColor)
        {
            // Expects exactly the eight corners in basicCubeVertices order. Any corner that
            // differs from the unit cube marks the mesh as deformed; Unity's Vector3 equality
            // tolerates tiny float differences.
            bool baseStates = true;
            for (int i = 0; i < vertices.Length; i++)
            {
                if (vertices[i] != basicCubeVertices[i])
                {
                    baseStates = false;
                    break;
                }
            }

            if (baseStates)
            {
                currentVertices = basicCubeVertices;
                // An unpainted, unscaled cube needs no custom UVs, so the shared prefab mesh is
                // put back directly. Otherwise, a private mesh (if one exists) gets the original
                // cube's vertices back before updateUVs rescales texture coordinates.
                if (!hasPaintColor && transform.localScale == Vector3.one)
                {
                    SetBoxMesh();
                }
                else
                {
                    if (filter.sharedMesh != originalMesh)
                    {
                        filter.sharedMesh.vertices = originalMesh.vertices;
                        filter.sharedMesh.RecalculateBounds();
                    }
                    updateUVs();
                }

                UseBoxCollision();
            }
            else
            {
                // Reading filter.mesh gives this object its own mesh instance, so the shared
                // prefab mesh is not altered.
                Mesh actualmesh = filter.mesh;

                // The eight corners are expanded to 24 entries, four per face, so each face has
                // its own vertices. Only vertices are replaced, so this order must match the
                // triangles and UVs already in the mesh.
                Vector3[] newVertices = new Vector3[]
                    {vertices[0], vertices[1], vertices[2], vertices[3], vertices[3], vertices[0], vertices[4], vertices[7], vertices[4], vertices[5], vertices[1], vertices[0], vertices[6], vertices[7], vertices[3], vertices[2], vertices[5], vertices[6], vertices[2], vertices[1], vertices[4], vertices[5], vertices[6], vertices[7]};

                currentVertices = vertices;
                actualmesh.vertices = newVertices;
                actualmesh.RecalculateBounds();
                updateUVs();
                // The convex mesh collider takes the deformed shape, since a BoxCollider cannot
                // follow moved corners.
                meshCollision.sharedMesh = actualmesh;
                UseMeshCollision();
            }
        }

        /// <summary>
        /// Texture coordinates are scaled by the mesh's size times localScale, so a texture repeats
        /// once per unit on each face. For example, a unit cube with localScale (2, 1, 3) gets x =
        /// 2, y = 1 and d = 3, so a face spanning width and depth uses UVs from (0, 0) to (2, 3).
        /// The 24 entries assume the 24-vertex cube layout.
        /// </summary>
        public void updateUVs()
        {
            // A unit-scaled object still on the shared mesh keeps that mesh's own UVs.
            if (transform.localScale == Vector3.one && filter.sharedMesh == originalMesh)
            {
                return;
            }

            Vector2 z = new Vector2(0.0f, 0.0f);
            float x = sharedMesh.bounds.size.x * transform.localScale.x;
            float y = sharedMesh.bounds.size.y * transform.localScale.y;
            float d = sharedMesh.bounds.size.z * transform.localScale.z;

            Mesh mesh = filter.sharedMesh;

            // Writing UVs into the shared mesh would change every object using it, so a private
            // copy is taken first.
            if (mesh == originalMesh)
                mesh = filter.mesh;

            Vector2[] uvs = new Vector2[]{new Vector2(0.0f, d),
                new Vector2(x, d),
                new Vector2(x, 0.0f),
                z,
                new Vector2(0.0f, y),
                new Vector2(d, y),
                new Vector2(d, 0.0f),
                z,
                new Vector2(x, y),
                new Vector2(0.0f, y),
                z,
                new Vector2(x, 0.0f),
                new Vector2(x, y),
                new Vector2(0.0f,y),
                z,
                new Vector2(x, 0.0f),
                new Vector2(d, y),
                new Vector2(0.0f, y),
                z,
                new Vector2(d, 0.0f),
                z,
                new Vector2(x, 0.0f),
                new Vector2(x, d),
                new Vector2(0.0f, d)
            };

            mesh.uv = uvs;
        }

        /// <summary>
        /// Restores the undeformed state for both rendering and the mesh collider's shape.
        /// </summary>
        private void SetBoxMesh()
        {
            filter.sharedMesh = originalMesh;
            meshCollision.sharedMesh = originalMesh;
        }

        /// <summary>
        /// Builds a standalone unit cube with 24 vertices, four per face, so each face gets flat
        /// normals and its own UV square, with every vertex colored white. Faces run bottom, left,
        /// front, back, right, top, matching the normals array.
        /// </summary>
        public static Mesh CreateBoxMesh()
        {
            Mesh actualmesh = new Mesh();

            // cube with 24 vertices for texture mapping
            // regular cube 1x1x1 semmetric
            float bc = 1f;
            float w, h, d;
            d = bc; h = bc; w = bc;
            Vector3 p0 = new Vector3(-w * .5f, -h * .5f, d * .5f);
            Vector3 p1 = new Vector3(w * .5f, -h * .5f, d * .5f);
            Vector3 p2 = new Vector3(w * .5f, -h * .5f, -d * .5f);
            Vector3 p3 = new Vector3(-w * .5f, -h * .5f, -d * .5f);
            Vector3 p4 = new Vector3(-w * .5f, h * .5f, d * .5f);
            Vector3 p5 = new Vector3(w * .5f, h * .5f, d * .5f);
            Vector3 p6 = new Vector3(w * .5f, h * .5f, -d * .5f);
            Vector3 p7 = new Vector3(-w * .5f, h * .5f, -d * .5f);
            Vector3[] vertices = new Vector3[]
{
     p0, p1, p2, p3,
     p7, p4, p0, p3,
     p4, p5, p1, p0,
     p6, p7, p3, p2,
     p5, p6, p2, p1,
     p7, p6, p5, p4,
};
            Vector3 up = Vector3.up;
            Vector3 down = Vector3.down;
            Vector3 front = Vector3.forward;
            Vector3 back = Vector3.back;
            Vector3 left = Vector3.left;
            Vector3 right = Vector3.right;
            Vector3[] normals = new Vector3[]
            {
     down, down, down, down,
     left, left, left, left,
     front, front, front, front,
     back, back, back, back,
     right, right, right, right,
     up, up, up, up,
            };
            Vector3 u = new Vector4(0, 1, 0, 1);
            Vector3 t1 = new Vector4(0, -1, 0, 1);
            Vector3 t2 = new Vector4(-1, 0, 0, 1);
            Vector3 t3 = new Vector4(1, 0, 0, 1);
            Vector4[] tangents = new Vector4[]
            {
     t2, t2, t2, t2,
     u, u, u, u,
     t2, t2, t2, t2,
     t3, t3, t3, t3,
     t1, t1, t1, t1,
     t3, t3, t3, t3
            };

            Vector2 zero = new Vector2(0f, 0f);
            Vector2 one = new Vector2(1f, 0f);
            Vector2 two = new Vector2(0f, 1f);
            Vector2 three = new Vector2(1f, 1f);
            Vector2[] uvs = new Vector2[]
            {
            three, two, zero, one, one, three,
     two, zero, three, two, zero, one,
     three, two, zero, one, three, two,
     zero, one, one, three, two, zero
            };
            // Each face is two triangles over its four vertices: a face starting at index f gives
            // (f+3, f+1, f) and (f+3, f+2, f+1).
            int[] triangles = new int[]
            {
     3, 1, 0,
     3, 2, 1,

     7, 5, 4,
     7, 6, 5,

     11, 9, 8,
     11, 10, 9,

     15, 13, 12,
     15, 14, 13,

     19, 17, 16,
     19, 18, 17,

     23, 21, 20,
     23, 22, 21,
            };

            Color[] actualcolors = new Color[vertices.Length];
            for (int i = 0; i < actualcolors.Length; i++)
            {
                actualcolors[i] = UnityEngine.Color.white;
            }
            actualmesh.vertices = vertices;
            actualmesh.normals = normals;
            actualmesh.tangents = tangents;
            actualmesh.uv = uvs;
            actualmesh.triangles = triangles;
            actualmesh.colors = actualcolors;
            actualmesh.RecalculateBounds();

            return actualmesh;
        }

        /// <summary>
        /// canCollide is remembered, so a later switch between box and mesh collider keeps
        /// collision on or off as set here.
        /// </summary>
        public void EnableCollision()
        {
            canCollide = true;
            UpdateCollision();
        }

        public void DisableCollision()
        {
            canCollide = false;
            UpdateCollision();
        }

        public void UseMeshCollision()
        {
            collision = meshCollision;
            UpdateCollision();
        }

        public void UseBoxCollision()
        {
            collision = boxCollision;
            UpdateCollision();
        }

        /// <summary>
        /// Turns off whichever collider is not current, then enables the current one only if
        /// canCollide is true. For example, after UseMeshCollision with canCollide false, both
        /// colliders end up disabled.
        /// </summary>
        private void UpdateCollision()
        {
            if (meshCollision != collision)
            {
                meshCollision.enabled = false;
            }
            if (boxCollision != collision)
            {
                boxCollision.enabled = false;
            }
            collision.enabled = canCollide;
        }

        /// <summary>
        /// faceI indexes the mesh's normals array, which has one entry per vertex; an index past
        /// its end gives Vector3.zero.
        /// </summary>
        public Vector3 GetNormal(int faceI)
        {
            if (sharedMesh.normals == null || faceI >= sharedMesh.normals.Length)
            {
                return Vector3.zero;
            }
            return sharedMesh.normals[faceI];
        }
    }
}
