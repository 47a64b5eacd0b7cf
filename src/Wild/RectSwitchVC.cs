/*
 * Abstract login switch whose button mesh and trigger collider can be read and set as a 2D
 * rectangle in the parent's local space. The getter maps the mesh bounds through the mesh's world
 * matrix and the parent's inverse. The setter moves this object to the rectangle's minimum corner
 * and scales the trigger to fit. Size scales both the mesh and the trigger to an exact local width
 * and height.
 */
using UnityEngine;

namespace Wild
{
    using WildMath;
    using UnityExtensions;

    internal abstract class RectSwitchVC : LoginSwitchVC
    {
        public Rect rect
        {
            get
            {
                // Shared mesh bounds are in the mesh's own local space.
                var localBounds = buttonMeshFilter.sharedMesh.bounds;

                var localToMesh = buttonMeshFilter.transform.localToWorldMatrix;
                var meshToRect = transform.parent.worldToLocalMatrix;
                // Composes mesh-local to world, then world to parent-local.
                var localToRect = meshToRect * localToMesh;

                var rectBounds = localToRect.TransformBounds(localBounds);

                // Rect takes the minimum corner: centre (1,1) with size (2,4) gives position
                // (0,-1).
                return new Rect(
                    rectBounds.center - 0.5f * rectBounds.size,
                    rectBounds.size
                );
            }
            set
            {
                // Only the trigger is rescaled here; the mesh keeps its scale.
                transform.localPosition = value.min;

                var rectBounds = new Bounds(value.center, value.size);
                var rectToLocal = transform.LocalMatrix().inverse;
                var localBounds = rectToLocal.TransformBounds(rectBounds);

                // Divides by the collider's unscaled size; a target width of 2 with collider width
                // 0.5 gives scale 4.
                var scale = (Vector2)localBounds.size / (Vector2)trigger.size;

                trigger.transform.localScale = new Vector3(
                    scale.x,
                    scale.y,
                    trigger.transform.localScale.z
                );
            }
        }

        protected Vector2 Size
        {
            set
            {
                var localBounds = buttonMeshFilter.sharedMesh.bounds;
                var meshTransform = buttonMeshFilter.transform;
                var localSize = (Vector2)localBounds.size;
                var meshScale = meshTransform.transform.localScale;

                // Mesh bounds width 0.5 and a target of 2 give scale 4; the z scale is kept.
                buttonMeshFilter.transform.localScale = new Vector3(
                    value.x / localSize.x,
                    value.y / localSize.y,
                    meshScale.z
                );

                var triggerSize = (Vector2)trigger.size;

                trigger.transform.localScale = new Vector3(
                    value.x / triggerSize.x,
                    value.y / triggerSize.y,
                    trigger.transform.localScale.z
                );
            }
        }

        [SerializeField] BoxCollider trigger = null;
        [SerializeField] MeshFilter buttonMeshFilter = null;
    }
}
