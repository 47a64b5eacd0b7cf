/*
 * Builds and manages one object's Unity colliders: an optional bounds collider plus boxes loaded
 * from a ColliderCollectionSerializer. Collider3D wraps a single collider. It puts a sphere or
 * unrotated box on its root and a rotated box on a child object. While loaded boxes exist, they
 * live under an IgnoreCursorColliders child and the bounds collider moves to a NoRaycastColliders
 * child, both created lazily. An empty collection moves the bounds collider back to the root and
 * destroys both children. OnEnable and OnDisable carry the component's state onto the box
 * colliders.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Wild
{
    using LH = Jalvofen.JalvofenHelper;

    class Colliders : WildspaceComponent, IEnumerable
    {
        /// <summary>
        /// Wraps one collider under a given root transform. The owner's makeTriggers is read only
        /// when the collider is built, so changing it later leaves existing colliders as they are.
        /// </summary>
        public class Collider3D
        {
            private Transform root;
            private SphereCollider sphere;

            public Colliders owner { get; private set; }

            public ColliderSerializer data { get; private set; }
            public BoxCollider collider { get; private set; }
            public Vector3 position => data.position;
            public Quaternion rotation => data.rotation;
            public Vector3 scale => data.scale;
            public bool hasRotation { get; private set; }
            /// <summary>
            /// Setting this toggles only the box collider. A sphere from CreateSphereCollider is
            /// untouched, and with no box the assignment does nothing.
            /// </summary>
            public bool enabled { set { if (collider != null) collider.enabled = value; } }
            public Bounds bounds => collider != null ? collider.bounds : new Bounds();

            public Collider3D(Colliders owner, Transform root)
            {
                this.owner = owner;
                this.root = root;
            }

            public void CreateSphereCollider(float diameter)
            {
                sphere = this.root.gameObject.AddComponent<SphereCollider>();
                sphere.isTrigger = owner.makeTriggers;
                sphere.radius = diameter / 2;
            }

            /**
             * Creates a basic Unity BoxCollider based off the passed in bounds.
             * Used in the ColliderSerializer for standard prop bounding boxes.
             */
            public void CreateBoxCollider(Bounds localBounds)
            {
                // Converts the bounds into a serializer with identity rotation, so the box always
                // lands on the root as a center and size. MoveTo can later rebuild it from the
                // stored data.
                ColliderSerializer cs = new ColliderSerializer();
                cs.position = localBounds.center;
                cs.scale = localBounds.size;
                cs.rotation = Quaternion.identity;
                CreateBoxCollider(cs);
            }

            /**
             * Creates either a Unity BoxCollider on our root or if the collider has
             * a rotation associated with it, a Unity BoxCollider in new GameObject
             * that is parented to our root
             * ColliderSerializer cs will only sometimes have rotation and scale.
             * */
            public void CreateBoxCollider(ColliderSerializer data)
            {
                this.data = data;

                // Dimensions come from the scale through LH.Abs. A zero-length result, such as
                // scale (0,0,0), becomes 0.001 on each axis so the box keeps some volume. A scale
                // like (0,2,0) is kept because its magnitude is 2.
                var boxPortColliderDimens = LH.Abs(this.data.scale);
                if (boxPortColliderDimens.magnitude == 0)
                {
                    boxPortColliderDimens = Vector3.one * 0.001f;
                }

                hasRotation = data.rotation != Quaternion.identity;
                if (!hasRotation)
                {
                    collider = this.root.gameObject.AddComponent<BoxCollider>();
                    collider.isTrigger = owner.makeTriggers;

                    collider.center = this.data.position;
                    collider.size = boxPortColliderDimens;
                }
                else
                {
                    // A rotated box needs its own transform. The child's local rotation, position
                    // and scale carry the pose, stretching the unit-size BoxCollider. The layer is
                    // copied from the root so layer-based queries treat both alike.
                    var boxGO = new GameObject("collider");
                    boxGO.transform.SetParent(this.root, false);
                    boxGO.layer = this.root.gameObject.layer;
                    collider = boxGO.AddComponent<BoxCollider>();

                    collider.transform.localRotation = this.data.rotation;
                    collider.transform.localPosition = this.data.position;
                    collider.transform.localScale = boxPortColliderDimens;
                    collider.isTrigger = owner.makeTriggers;

                    var trigger = collider.gameObject.AddComponent<TriggerBehavior>();
                    trigger.ignoreTrigger = true;
                }
            }


            public void Destroy()
            {
                if (sphere != null)
                    UnityEngine.Object.Destroy(sphere);
                if (collider != null)
                {
                    // A rotated box owns its child object, so that whole object goes. An unrotated
                    // box shares the root, so only the component is removed.
                    if (hasRotation)
                        UnityEngine.Object.Destroy(collider.gameObject);
                    else
                        UnityEngine.Object.Destroy(collider);
                }
            }

            public void MoveTo(GameObject obj)
            {
                if (obj.transform == root)
                    return;

                // Shape and size are captured before Destroy. The collider is then rebuilt on the
                // new root from the same diameter or the stored serializer data.
                bool isSphere = sphere != null;
                float diameter = isSphere ? sphere.radius * 2 : 0;
                Destroy();
                collider = null;
                root = obj.transform;
                if (isSphere)
                    CreateSphereCollider(diameter);
                else
                    CreateBoxCollider(data);
            }
        }

        [System.NonSerialized] public bool makeTriggers;

        public Collider3D bounds { get; private set; }

        private GameObject _ignoreRaycastColliders;
        /// <summary>
        /// Created on first access as a NoRaycastColliders child on the owner's layer, whose
        /// ColliderData clears the Device flag from its mask. Unity's overloaded null check makes a
        /// destroyed container get recreated on the next access.
        /// </summary>
        private GameObject ignoreRaycastColliders
        {
            get
            {
                if (!_ignoreRaycastColliders)
                {
                    _ignoreRaycastColliders = new GameObject();
                    _ignoreRaycastColliders.transform.SetParent(transform, false);
                    _ignoreRaycastColliders.name = "NoRaycastColliders";
                    _ignoreRaycastColliders.layer = gameObject.layer;

                    var data = _ignoreRaycastColliders.AddComponent<ColliderData>();
                    data.raycastMask &= ~Wildspace.RaycastMask.Device;
                }

                return _ignoreRaycastColliders;
            }

            set => _ignoreRaycastColliders = value;
        }

        private GameObject _ignoreCursorColliders;
        /// <summary>
        /// Created on first access as the container for loaded colliders, with a TriggerBehavior
        /// whose ignoreTrigger is set. It is rebuilt after being destroyed.
        /// </summary>
        private GameObject ignoreCursorColliders
        {
            get
            {
                if (!_ignoreCursorColliders)
                {
                    _ignoreCursorColliders = new GameObject();
                    _ignoreCursorColliders.transform.SetParent(transform, false);
                    _ignoreCursorColliders.transform.name = "IgnoreCursorColliders";
                    _ignoreCursorColliders.layer = gameObject.layer;

                    var trigger = _ignoreCursorColliders.AddComponent<TriggerBehavior>();
                    trigger.ignoreTrigger = true;
                }

                return _ignoreCursorColliders;
            }
            set => _ignoreCursorColliders = value;
        }

        private Transform boundsParent
        {
            get
            {
                // The bounds collider goes into the raycast-excluded container only while loaded
                // colliders exist. Otherwise it sits directly on this object.
                if (allColliders.Count > 0)
                {
                    return ignoreRaycastColliders.transform;
                }
                return transform;
            }
        }

        public Bounds worldBounds
        {
            get
            {
                // Starts from a 0.01 box at this object's position, so with nothing loaded the
                // result is that tiny box. Only loaded colliders are encapsulated, never the
                // bounds collider.
                var result = new Bounds(transform.position, Vector3.one * 0.01f);
                foreach (var c in allColliders)
                {
                    result.Encapsulate(c.bounds);
                }

                return result;
            }
        }

        private List<Collider3D> allColliders = new List<Collider3D>();

        // Hack to cause the object to be updated with new collider info. (Fixes #878)
        // The underlying bug stems from SteamVR's objects not immediately updating to
        // to new collider bounds, which this function forces.
        private void RefreshBoundsHack()
        {
            // Moves one unit on each axis and straight back within one call, so the final local
            // position is unchanged.
            Vector3 pos = transform.localPosition;
            transform.localPosition = pos + Vector3.one;
            transform.localPosition = pos;
        }

        public void SetBounds(Bounds localBounds)
        {
            // The old bounds collider is destroyed before its replacement is built on
            // boundsParent, so at most one exists at a time.
            if (bounds != null) bounds.Destroy();

            bounds = new Collider3D(this, boundsParent);
            bounds.CreateBoxCollider(localBounds);
            RefreshBoundsHack();
        }

        public void SetBounds(float diameter)
        {
            if (bounds != null) bounds.Destroy();

            bounds = new Collider3D(this, boundsParent);
            bounds.CreateSphereCollider(diameter);
            RefreshBoundsHack();
        }

        public void LoadColliders(ColliderCollectionSerializer cs)
        {
            // Loaded colliders are removed first, so a null collection just clears them and leaves
            // the bounds collider and containers where they are.
            ClearColliders();

            if (cs == null) return;

            if (cs.colliders.Count > 0)
            {
                // The bounds collider moves into the container whose ColliderData clears the
                // Device flag before any loaded boxes are built.
                if (bounds != null)
                {
                    bounds.MoveTo(ignoreRaycastColliders);
                    RefreshBoundsHack();
                }

                var parent = ignoreCursorColliders.transform;
                foreach (var c in cs.colliders)
                {
                    // Each serialized entry becomes one box under the IgnoreCursorColliders
                    // container. Rotated entries get their own child object there.
                    Collider3D cc = new Collider3D(this, parent);
                    cc.CreateBoxCollider(c);
                    allColliders.Add(cc);
                }
            }
            else
            {
                // The bounds collider must leave its container before the containers are
                // destroyed. Destroying a container also destroys everything still parented under
                // it.
                if (bounds != null)
                {
                    bounds.MoveTo(gameObject);
                    RefreshBoundsHack();
                }
                if (_ignoreRaycastColliders)
                {
                    Destroy(_ignoreRaycastColliders);
                    _ignoreRaycastColliders = null;
                }

                if (_ignoreCursorColliders)
                {
                    Destroy(_ignoreCursorColliders);
                    _ignoreCursorColliders = null;
                }
            }
        }

        public void OnEnable()
        {
            if (bounds != null) bounds.enabled = true;
            foreach (var c in allColliders) c.enabled = true;
        }

        public void OnDisable()
        {
            if (bounds != null) bounds.enabled = false;
            foreach (var c in allColliders) c.enabled = false;
        }

        public void ClearBounds()
        {
            // Removes the bounds collider and the raycast container but leaves the cursor
            // container and loaded boxes. A later SetBounds with loaded boxes recreates the
            // raycast container through boundsParent.
            if (bounds != null)
            {
                bounds.Destroy();
                bounds = null;
            }

            if (_ignoreRaycastColliders)
            {
                Destroy(_ignoreRaycastColliders);
                _ignoreRaycastColliders = null;
            }
        }

        private void ClearColliders()
        {
            foreach (var c in allColliders) c.Destroy();
            allColliders = new List<Collider3D>();
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var c in allColliders) yield return c;
        }
    }

}
