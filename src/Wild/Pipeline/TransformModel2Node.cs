/*
 * Re-centres the origins of an imported object's content hierarchy and scales it by the model
 * viewer's size, then passes the same object on. Run takes the object and viewer from the in-pins
 * and starts at the root transform. A transform with a ContentMetadata component goes to the
 * metadata overload; any other transform recurses into its children and scales their positions and
 * its mesh. The metadata overload handles children first, then picks an offset by metadata type.
 * It then shifts its own position to compensate, and shifts and scales its children, box colliders
 * and mesh vertices.
 */
namespace Wild.Pipeline
{
    public class TransformModel2Node : ImporterPipelineNode
    {
        public enum InPins
        {
            IMPORT_OBJECT,
            MODELVIEWER
        }

        public enum OutPins
        {
            IMPORT_OBJECT
        }

        public override string friendlyName
        {
            get
            {
                return "Center content origins";
            }
        }

        public TransformModel2Node() : base()
        {
            AddInPin(new GameObjectPin());
            AddInPin(new ModelViewerPin());

            AddOutPin(new GameObjectPin());
        }

        private static UnityEngine.Vector3 LocalCentroid(UnityEngine.Transform t)
        {
            UnityEngine.Vector3 avgPos = UnityEngine.Vector3.zero;
            // Weights each child by 1/childCount, so children at (0,0,0) and (2,0,4) give (1,0,2);
            // with no children the loop never runs and zero is returned.
            float weight = 1.0f / t.childCount;
            foreach (UnityEngine.Transform child in t)
            {
                avgPos += child.localPosition * weight;
            }

            return avgPos;
        }

        // Transform vertices of mesh referenced by this transform's MeshFilter, but not its children.
        private void AdjustMesh(UnityEngine.Transform t, UnityEngine.Vector3 offset, float scale)
        {
            if (!t.GetComponent<UnityEngine.MeshRenderer>())
            {
                // Not an error. Transform may have no model.
                return;
            }
            UnityEngine.MeshFilter meshFilter = t.GetComponent<UnityEngine.MeshFilter>();
            if (!meshFilter)
            {
                return;
            }
            // Edits go through sharedMesh, so every renderer using this mesh sees the changed
            // vertices.
            UnityEngine.Mesh mesh = meshFilter.sharedMesh;
            if (!mesh)
            {
                return;
            }

            UnityEngine.Vector3[] verts = mesh.vertices;
            for (int i = 0; i<verts.Length; i++)
            {
                // Offset is added before scaling: with offset (-1,0,0) and scale 2, vertex (2,0,0)
                // becomes (2,0,0) and (1,0,0) becomes the origin.
                verts[i] += offset;
                verts[i] *= scale;
            }
            // The vertices property hands back an array, so the edited array must be assigned
            // back, and bounds recalculated to match.
            mesh.vertices = verts;
            mesh.RecalculateBounds();
        }

        // Scale vertices of mesh referenced by this transform's MeshFilter, but not its children.
        private void AdjustMesh(UnityEngine.Transform t, float scale)
        {
            if (!t.GetComponent<UnityEngine.MeshRenderer>())
            {
                // Not an error. Transform may have no model.
                return;
            }
            UnityEngine.MeshFilter meshFilter = t.GetComponent<UnityEngine.MeshFilter>();
            if (!meshFilter)
            {
                return;
            }
            UnityEngine.Mesh mesh = meshFilter.sharedMesh;
            if (!mesh)
            {
                return;
            }

            UnityEngine.Vector3[] verts = mesh.vertices;
            for (int i = 0; i<verts.Length; i++)
            {
                verts[i] *= scale;
            }
            mesh.vertices = verts;
            mesh.RecalculateBounds();
        }

        private void AdjustBoxColliders(UnityEngine.Transform t, UnityEngine.Vector3 offset, float scale)
        {
            foreach (var b in t.GetComponents<UnityEngine.BoxCollider>())
            {
                // The centre follows the same add-then-scale order as child positions and
                // vertices, so colliders stay aligned with the mesh.
                b.center += offset;
                b.center *= scale;
                b.size *= scale;
            }
        }

        private void AdjustOrigins(ContentMetadata contentMetadata, float modelScale, bool inInstance = false)
        {
            // To match the behavior in Manipulable::OnSerializeSpace, which always uses the current space
            // for the transform, we always apply the transformations to the model itself, without recording
            // the original transform.

            System.Type contentMetadataType = contentMetadata.GetType();

            UnityEngine.Vector3 originOffset = UnityEngine.Vector3.zero;
            if (contentMetadataType == typeof(PropMetadata))
            {
                var propMetadata = (PropMetadata)contentMetadata;
                // If this is a duplicate model, only adjust the BoxCollider and skip all recursion.
                if (propMetadata.isDuplicateModel)
                {
                    // An identical duplicate outside any instance only gets its colliders scaled,
                    // since originOffset is still zero here. Other duplicates recurse with
                    // inInstance set, which later skips mesh edits.
                    if (!inInstance && propMetadata.isIdenticalToSource)
                    {
                        AdjustBoxColliders(contentMetadata.transform, originOffset, modelScale);
                        return;
                    }
                    inInstance = true;
                }
            }

            // Children are adjusted before this node's offset is computed, so a group centroid
            // uses the children's already-compensated positions.
            foreach (UnityEngine.Transform child in contentMetadata.transform)
            {
                AdjustOrigins(child, modelScale, inInstance);
            }

            if (contentMetadataType == typeof(SpaceMetadata))
            {
                var box = contentMetadata.GetComponent<UnityEngine.BoxCollider>();
                // Centres the box horizontally and puts its bottom at y=0: centre (2,3,0) with
                // height 4 gives offset (-2,-1,0).
                originOffset = new UnityEngine.Vector3(-box.center.x, -box.center.y + box.size.y * 0.5f, -box.center.z);
            }
            else if (contentMetadataType == typeof(GroupMetadata))
            {
                originOffset = -LocalCentroid(contentMetadata.transform);
            }

            // Moving the node by its rotated, scaled offset cancels the shift applied to its
            // children, so they keep their place in the parent; top-level nodes are not moved.
            if (!contentMetadata.IsTopLevel)
            {
                // Adjust local position.
                contentMetadata.transform.localPosition -= contentMetadata.transform.localRotation *
                    UnityEngine.Vector3.Scale(contentMetadata.transform.localScale, originOffset);
            }

            // Adjust world position of all child transforms.
            foreach (UnityEngine.Transform child in contentMetadata.transform)
            {
                // Child at (3,0,0) with offset (-1,0,0) and scale 0.5 ends at (1,0,0).
                child.localPosition += originOffset;
                child.localPosition *= modelScale;
            }

            AdjustBoxColliders(contentMetadata.transform, originOffset, modelScale);
            if (!inInstance)
            {
                AdjustMesh(contentMetadata.transform, originOffset, modelScale);
            }
        }

        /// <summary>
        /// The debug argument is passed on as inInstance and, when true, also skips mesh scaling
        /// here.
        /// </summary>
        private void AdjustOrigins(UnityEngine.Transform t, float modelScale, bool debug = false)
        {
            var contentMetadata = t.GetComponent<ContentMetadata>();
            if (contentMetadata)
            {
                AdjustOrigins(contentMetadata, modelScale, debug);
                return;
            }

            foreach (UnityEngine.Transform child in t)
            {
                AdjustOrigins(child, modelScale, debug);
                // Scaled after the recursive call, which never scales the child's own position.
                child.localPosition *= modelScale;
            }

            if (!debug)
            {
                AdjustMesh(t, modelScale);
            }
        }

        public override void Run(RunArgs args)
        {
            Begin();
            System.Exception exception = null;
            try
            {
                // Both casts throw if a pin holds the wrong type; the catch turns that into the
                // node result.
                var importObj = (UnityEngine.GameObject)inPins[(int)InPins.IMPORT_OBJECT].data;
                var modelviewer = (ModelViewer)inPins[(int)InPins.MODELVIEWER].data;

                AdjustOrigins(importObj.transform, modelviewer.modelSize);

                // The input object, modified in place, is forwarded rather than a copy.
                outPins[0].data = importObj;
            }
            catch (System.Exception e)
            {
                exception = e;
            }
            // Finish runs on success and failure alike, with a null exception meaning success.
            Finish(new NodeResult(exception));
        }
    }
}
