/*
 * Adds trigger BoxColliders sized to the local bounds of pipeline objects. When the root carries
 * ContentMetadata, every space and every prop gets bounds. A prop marked as an identical duplicate
 * copies its source's collider instead of measuring its own, which requires the source's collider
 * to exist already. Without metadata, only the root gets bounds. The static helpers are also
 * usable outside the node.
 */
using System.Collections.Generic;
using Jalvofen;
using UnityEngine;


namespace Wild.Pipeline
{
    /// <summary>
    /// Pipeline node with one GameObject in and the same GameObject out.
    /// </summary>
    public class CreateBoundsNode : ImporterPipelineNode
    {
        public override string friendlyName
        {
            get
            {
                return "Create Bounds";
            }
        }

        public enum OutPins
        {
            IMPORT_OBJECT,
            _COUNT
        }

        public enum InPins
        {
            IMPORT_OBJECT,
            _COUNT
        }

        public CreateBoundsNode()
        {
            // Specify our input/output pins
            AddInPin(new GameObjectPin());
            AddOutPin(new GameObjectPin());
        }

        /// <summary>
        /// Exceptions are caught and passed to Finish; on error the output pin is left unset.
        /// </summary>
        protected void _Run(RunArgs args)
        {
            // Any unhandled exceptions will be returned to the pipeline
            System.Exception error = null;

            try
            {
                var go = (GameObject)inPins[0].data;

                ContentMetadata content = go.GetComponent<ContentMetadata>();
                if (content)
                {
                    List<SpaceMetadata> spaces = new List<SpaceMetadata>();
                    content.GetSpaces(spaces);
                    foreach (var space in spaces)
                    {
                        CreateBounds(space.gameObject);
                    }

                    List<PropMetadata> props = new List<PropMetadata>();
                    go.GetComponentsInChildren(props);
                    // Sorted with PropMetadata.SourcesFirst before the loop, because CopyBounds
                    // reads the BoxCollider of prop.source, so a source must be handled before its
                    // duplicates.
                    props.Sort(PropMetadata.SourcesFirst);
                    foreach (var prop in props)
                    {
                        // Duplicates identical to their source copy the source's bounds
                        if (!prop.isDuplicateModel || !prop.isIdenticalToSource)
                            CreateBounds(prop.gameObject);
                        else
                            CopyBounds(prop.source.gameObject, prop.gameObject);
                    }
                }
                else
                {
                    CreateBounds(go);
                }

                // Usually we wouldn't bother outputting this, as we just modify an existing
                // object, but since were a clone, we need to say which one we're returning.
                outPins[0].data = go;
            }
            catch (System.Exception e)
            {
                error = e;
            }

            Finish(new NodeResult(error));
        }

        public override void Run(RunArgs args)
        {
            Begin();
            _Run(args);
        }

        /// <summary>
        /// Always adds a new trigger collider to dst with the center and size of src's BoxCollider.
        /// </summary>
        public static void CopyBounds(GameObject src, GameObject dst)
        {
            CopyBounds(src.GetComponent<BoxCollider>(), dst);
        }

        public static void CopyBounds(BoxCollider srcCollider, GameObject dstObj)
        {
            BoxCollider collider = dstObj.AddComponent<BoxCollider>();
            collider.center = srcCollider.center;
            collider.size = srcCollider.size;
            collider.isTrigger = true;
        }

        /// <summary>
        /// Pads every axis to at least 5% of the longest one, so flat objects keep some thickness.
        /// For example, a size of (10, 0, 4) gives epsilon 0.5 and becomes (10, 0.5, 4); a size of
        /// all zeros stays zero.
        /// </summary>
        public static void UpdateBounds(GameObject go, BoxCollider boxCollider)
        {
            Bounds b = JalvofenHelper.GetLocalBounds(go.transform);               // Object-space bounds
            Vector3 size = b.size;
            float epsilon = Mathf.Max(size[0], size[1], size[2]) * 0.05f;  // 5% of longest extent
            size[0] = Mathf.Max(size[0], epsilon);
            size[1] = Mathf.Max(size[1], epsilon);
            size[2] = Mathf.Max(size[2], epsilon);

            boxCollider.size = size;
            boxCollider.center = b.center;
        }

        /// <summary>
        /// Always adds another BoxCollider, even if the object already has one.
        /// </summary>
        public static BoxCollider CreateBounds(GameObject go)
        {
            // Create a trigger, so we can tell if we touch it
            BoxCollider boxCollider = go.AddComponent<BoxCollider>();
            boxCollider.isTrigger = true;

            UpdateBounds(go, boxCollider);

            return boxCollider;
        }

        /// <summary>
        /// Uses GetOrAddComponent instead of AddComponent, then re-measures and marks the collider
        /// as a trigger.
        /// </summary>
        public static BoxCollider CreateOrUpdateBounds(GameObject go)
        {
            // Create a trigger, so we can tell if we touch it
            BoxCollider boxCollider = go.GetOrAddComponent<BoxCollider>();
            boxCollider.isTrigger = true;

            UpdateBounds(go, boxCollider);

            return boxCollider;
        }
    }
}
