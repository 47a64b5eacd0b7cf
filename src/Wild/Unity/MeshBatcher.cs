/*
 * Flattens a GameObject hierarchy into a new one in which mesh renderers are merged by layer and
 * material. Bake resets the scan state, then walks the input depth-first, tracking the layer
 * indices declared by NodeData or CombinedNodeData along the current path and filing each
 * MeshRenderer under that set. BuildLayers turns every set into a nested chain of layer objects
 * under a new Root. For each set, BakeLayer groups triangle submeshes by material and
 * vertex-attribute mask, and CombineMeshes concatenates each group into one mesh, carrying
 * metadata ids over as index ranges. Scan state, the submesh cache and the vertex buffers live on
 * the instance and are reused across calls.
 */
using System;
using System.Collections.Generic;
using Wild;
using UnityEngine;
using UnityEngine.Rendering;
using Wild.Utils;

namespace Wild.Unity {
    public class MeshBatcher {
        /// <summary>
        /// One bit per VertexAttribute value, the same bits GetMeshAttributeMask sets, so a mask
        /// records which channels a mesh carries.
        /// </summary>
        static readonly uint PositionAttrMask = (1U << (int)VertexAttribute.Position);
        static readonly uint NormalAttrMask = (1U << (int)VertexAttribute.Normal);
        static readonly uint TangentAttrMask = (1U << (int)VertexAttribute.Tangent);
        static readonly uint Texcoord0AttrMask = (1U << (int)VertexAttribute.TexCoord0);
        static readonly uint ColorAttrMask = (1U << (int)VertexAttribute.Color);

        /// <summary>
        /// Only these five channels are copied into combined meshes; any other attribute is dropped
        /// from the mask and therefore from the output.
        /// </summary>
        static readonly uint SupportedAttrMask =
            PositionAttrMask |
            NormalAttrMask |
            TangentAttrMask |
            Texcoord0AttrMask |
            ColorAttrMask;

        /// <summary>
        /// Keyed by the contents of a layer set: CreateSetComparer makes two SortedSet instances
        /// with the same elements equal, so every path with the same layers shares one renderer
        /// list.
        /// </summary>
        Dictionary<SortedSet<int>, List<MeshRenderer>> sortedRenderers =
            new Dictionary<SortedSet<int>, List<MeshRenderer>>(SortedSet<int>.CreateSetComparer());

        /// <summary>
        /// Receives the renderers at the current scan position; it is swapped when a node adds
        /// layers and restored when that node's subtree is done.
        /// </summary>
        List<MeshRenderer> currentRendererList;
        SortedSet<int> currentLayerSet = new SortedSet<int>();

        /// <summary>
        /// Written by CombineMeshes' index pass for meshes with several submeshes and read back in
        /// its vertex pass, keyed by mesh and submesh index.
        /// </summary>
        Dictionary<(Mesh, int), SubmeshStats> submeshInfoCache =
            new Dictionary<(Mesh, int), SubmeshStats>();

        AssetMetadata rootMetadata;
        /// <summary>
        /// Set by Bake; -1 means no default layer, and every non-negative layer index is then
        /// handled alike.
        /// </summary>
        int defaultLayer = -1;

        /// <summary>
        /// Example: a mesh with Position, Normal, TexCoord0 and BlendWeight yields only the first
        /// three bits, because the result is masked with SupportedAttrMask.
        /// </summary>
        private static uint GetMeshAttributeMask(Mesh mesh) {
            int numAttributes = mesh.vertexAttributeCount;
            uint attrMask = 0;

            for (int i = 0; i < numAttributes; i++) {
                var attrDesc = mesh.GetVertexAttribute(i);
                attrMask |= (1U << (int)attrDesc.attribute);
            }

            return (attrMask & SupportedAttrMask);
        }

        /// <summary>
        /// Batch key; struct equality compares both fields, so submeshes share a combined mesh only
        /// when material and attribute mask both match, and every member of a batch has the same
        /// channels to copy.
        /// </summary>
        struct BatchableMeshKey {
            public Material material;
            public uint attributeMask;
        }

        /// <summary>
        /// vertexOffset holds the submesh's base vertex, and vertexMax the top of the vertex range
        /// reported while its indices were copied.
        /// </summary>
        struct SubmeshStats {
            public uint vertexOffset;
            public uint vertexMin;
            public uint vertexMax;
        }

        /// <summary>
        /// Returns true only when the index is newly added, which tells the caller to remove it
        /// again after the subtree. Negative indices are ignored, and the default layer is accepted
        /// only into an empty set: with defaultLayer 0 and the set {2}, adding 0 returns false.
        /// </summary>
        bool AddToLayerSet(int layerIndex) {
            if (layerIndex >= 0 && (layerIndex != defaultLayer || currentLayerSet.Count == 0)) {
                return currentLayerSet.Add(layerIndex);
            }
            return false;
        }

        /// <summary>
        /// Depth-first walk: layers a node adds stay in the set for its whole subtree and are
        /// removed after its children, so each renderer lands in the list for exactly the layers on
        /// its path. Indices already present from an ancestor make AddToLayerSet return false, so
        /// they are left for that ancestor to remove.
        /// </summary>
        void ScanMeshRenderers(Transform t) {
            var save = currentRendererList;
            var combinedNodeData = t.GetComponent<CombinedNodeData>();
            List<int> shouldRemove = null;
            int singleLayerToRemove = -1;

            // CombinedNodeData takes precedence; when it is present, a NodeData on the same object
            // is not read.
            if (combinedNodeData) {
                foreach (int layerIdx in combinedNodeData.layerIndices) {
                    if (AddToLayerSet(layerIdx)) {
                        if (shouldRemove == null) {
                            shouldRemove = new List<int>(combinedNodeData.layerIndices.Length);
                        }
                        // Remove from current set after this branch of the tree is done
                        shouldRemove.Add(layerIdx);
                    }
                }
            } else {
                var nodeData = t.GetComponent<NodeData>();

                if (nodeData && AddToLayerSet(nodeData.layerIndex)) {
                    singleLayerToRemove = nodeData.layerIndex;
                }
            }

            if (singleLayerToRemove >= 0 || shouldRemove != null) {
                // Looking up with the live set works because of the content comparer. The stored
                // key is a copy, because currentLayerSet keeps changing and a mutated key would
                // corrupt the dictionary.
                if (!sortedRenderers.TryGetValue(currentLayerSet, out currentRendererList)) {
                    currentRendererList = new List<MeshRenderer>();
                    sortedRenderers[new SortedSet<int>(currentLayerSet)] = currentRendererList;
                }
            }
            // This runs after the list switch, so a node's own renderer belongs to the layers that
            // node declares.
            var meshRenderer = t.GetComponent<MeshRenderer>();
            if (meshRenderer) {
                currentRendererList.Add(meshRenderer);
            }

            foreach (Transform child in t) {
                ScanMeshRenderers(child);
            }
            // Removing only the indices this node added leaves the set as the parent had it,
            // before the parent's list is restored.
            if (shouldRemove != null) {
                for (int shouldRemoveIdx = 0; shouldRemoveIdx < shouldRemove.Count; shouldRemoveIdx++) {
                    currentLayerSet.Remove(shouldRemove[shouldRemoveIdx]);
                }
                currentRendererList = save;
            } else if (singleLayerToRemove >= 0) {
                currentLayerSet.Remove(singleLayerToRemove);
                currentRendererList = save;
            }
        }

        /// <summary>
        /// When layerNames is given, it must have an entry at layerIdx. The added NodeData records
        /// the layer on the output object in the same form ScanMeshRenderers reads.
        /// </summary>
        private static GameObject CreateLayerObj(Transform parent, int layerIdx, string[] layerNames) {
            GameObject childObj;
            if (layerNames != null) {
                childObj = new GameObject($"Layer:{layerIdx}_{layerNames[layerIdx]}");
            } else {
                childObj = new GameObject($"Layer:{layerIdx}");
            }

            var childNodeData = childObj.AddComponent<NodeData>();
            childNodeData.layerIndex = layerIdx;
            childObj.transform.SetParent(parent, false);

            return childObj;
        }

        /// <summary>
        /// Walks the set's indices in ascending order through a tree of nested maps, where each
        /// entry pairs a layer object with its child map stored as object, and creates missing
        /// levels under the previous one. Example: key {1,4} resolves Layer:1 under root, then
        /// Layer:4 under it, and returns Layer:4. An empty key returns def with the top-level map.
        /// </summary>
        private static (GameObject, object) LookupLayer(
                GameObject root,
                GameObject def,
                Dictionary<int, (GameObject, object)> layerMap,
                SortedSet<int> layerKey,
                string[] layerNames = null) {
            (GameObject, object) layer = (def, layerMap);
            // Layer chains start at root, not at def, so layered objects sit beside the default
            // layer object rather than inside it.
            Transform parentTransform = root.transform;

            foreach (int layerIdx in layerKey) {
                if (!layerMap.TryGetValue(layerIdx, out layer)) {
                    var childObj = CreateLayerObj(parentTransform, layerIdx, layerNames);

                    layerMap[layerIdx] = layer = (childObj, new Dictionary<int, (GameObject, object)>());
                }

                parentTransform = layer.Item1.transform;
                layerMap = (Dictionary<int, (GameObject, object)>)layer.Item2;
            }

            return layer;
        }

        /// <summary>
        /// One placed submesh in a batch. metadataMap, when set, holds index ranges relative to
        /// this submesh and takes the place of the single metadataId.
        /// </summary>
        class SubmeshInstance {
            public Matrix4x4 transform;
            public Mesh mesh;
            public int submeshIndex;
            public int metadataId;
            public SortedList<DisjointIntRange, int> metadataMap;
        }

        /// <summary>
        /// The first pass concatenates indices, shifting each submesh by the vertices already
        /// placed. The second pass copies vertex channels for the same submeshes in the same order,
        /// so both passes must advance their offsets by the same amounts. Example: for two
        /// single-submesh meshes of 24 and 8 vertices, the second's indices are copied with offset
        /// 24 and its vertices land in slots 24 to 31.
        /// </summary>
        Mesh CombineMeshes(uint attrMask, List<SubmeshInstance> meshList, out SortedList<DisjointIntRange, int> metadataMap) {
            uint totalIndices = 0;
            bool anyMeshHasMetadata = false;
            foreach (var submeshInfo in meshList) {
                totalIndices += submeshInfo.mesh.GetIndexCount(submeshInfo.submeshIndex);
                // If any instance has metadata, the combined map covers every instance; instances
                // without ids contribute their metadataId, which is -1 when BakeLayer found no
                // MeshSubdata.
                anyMeshHasMetadata |= submeshInfo.metadataId >= 0 || submeshInfo.metadataMap != null;
            }

            metadataMap = anyMeshHasMetadata ?
                new SortedList<DisjointIntRange, int>(meshList.Count) : null;

            var combinedIndices = new int[totalIndices];
            int vertexOffset = 0;
            int indexOffset = 0;
            foreach (var submeshInstance in meshList) {
                var submesh = submeshInstance.mesh;
                int i = submeshInstance.submeshIndex;
                // A negative determinant mirrors the geometry, which reverses triangle winding, so
                // those indices are flipped to keep the faces pointing the same way.
                bool flipTriangles = submeshInstance.transform.determinant < 0;
                var indices = submesh.GetIndices(i);

                if (submesh.subMeshCount > 1) {
                    int vertexMin;
                    int vertexMax;
                    uint vertexBaseOffset = submesh.GetBaseVertex(i);

                    if (flipTriangles) {
                        MeshTransform.FlipTriangleWindingsAndGetRange(
                            indices, combinedIndices,
                            indexOffset, vertexOffset,
                            out vertexMin, out vertexMax);
                    } else {
                        MeshTransform.CopyIndicesAndGetRange(
                            indices, combinedIndices,
                            indexOffset, vertexOffset,
                            out vertexMin, out vertexMax);
                    }

                    // Saved so the vertex pass uses the same range, reading from the base vertex
                    // up to vertexMax + 1.
                    submeshInfoCache[(submesh, i)] = new SubmeshStats {
                        vertexOffset = vertexBaseOffset,
                        vertexMin = (uint)vertexMin,
                        vertexMax = (uint)vertexMax,
                    };

                    // Advances by vertexMax + 1, the same amount the vertex pass adds as vertEnd
                    // for this submesh.
                    vertexOffset += vertexMax + 1;
                } else {
                    if (flipTriangles) {
                        MeshTransform.FlipTriangleWindings(indices, combinedIndices,
                            indexOffset, vertexOffset);
                    } else {
                        MeshTransform.CopyIndices(indices, combinedIndices,
                            indexOffset, vertexOffset);
                    }

                    vertexOffset += submesh.vertexCount;
                }

                int indexCount = (int)submesh.GetIndexCount(i);

                if (metadataMap != null) {
                    if (submeshInstance.metadataMap != null) {
                        foreach (var kvp in submeshInstance.metadataMap) {
                            // Submesh-relative ranges are shifted by the position where this
                            // submesh's indices start; for example, range 0..6 of an instance
                            // placed at index 36 becomes 36..42.
                            metadataMap[new DisjointIntRange(indexOffset + kvp.Key.start, indexOffset + kvp.Key.end)] = kvp.Value;
                        }
                    } else {
                        metadataMap[new DisjointIntRange(indexOffset, indexOffset + indexCount)] = submeshInstance.metadataId;
                    }
                }

                indexOffset += indexCount;
            }

            // The buffers only grow, so they can be longer than this mesh; the Set calls below
            // pass vertexOffset as the count so leftover data is not copied.
            vertexData.Allocate(attrMask, vertexOffset);

            vertexOffset = 0;
            foreach (var submeshInstance in meshList) {
                var submesh = submeshInstance.mesh;
                int i = submeshInstance.submeshIndex;
                SubmeshStats stats;

                if (submesh.subMeshCount > 1) {
                    stats = submeshInfoCache[(submesh, i)];
                } else {
                    stats = new SubmeshStats {
                        vertexOffset = 0,
                        vertexMin = 0,
                        vertexMax = (uint)(submesh.vertexCount - 1),
                    };
                }

                int vertBegin = (int)stats.vertexOffset;
                int vertEnd = (int)stats.vertexMax + 1;
                var transform = submeshInstance.transform;

                if ((attrMask & PositionAttrMask) > 0) {
                    // GetVertices replaces the contents of the shared scratch list, so the list
                    // holds only this mesh's data for the copy that follows.
                    submesh.GetVertices(inVec3);
                    MeshTransform.TransformPositions3x4(transform, inVec3,
                        vertBegin, vertEnd,
                        vertexData.positions, vertexOffset);
                }

                if ((attrMask & NormalAttrMask) > 0) {
                    submesh.GetNormals(inVec3);
                    MeshTransform.TransformNormals(transform, inVec3,
                        vertBegin, vertEnd,
                        vertexData.normals, vertexOffset);
                }

                if ((attrMask & TangentAttrMask) > 0) {
                    submesh.GetTangents(inVec4);
                    MeshTransform.TransformTangents(transform, inVec4,
                        vertBegin, vertEnd,
                        vertexData.tangents, vertexOffset);
                }

                if ((attrMask & Texcoord0AttrMask) > 0) {
                    submesh.GetUVs(0, inVec2);
                    MeshTransform.CopyVec2(inVec2,
                        vertBegin, vertEnd,
                        vertexData.uv0, vertexOffset);
                }

                if ((attrMask & ColorAttrMask) > 0) {
                    submesh.GetColors(inCol32);
                    MeshTransform.CopyColor32(inCol32,
                        vertBegin, vertEnd,
                        vertexData.colors, vertexOffset);
                }

                vertexOffset += vertEnd;
            }

            var outMesh = new Mesh();
            if ((attrMask & PositionAttrMask) > 0) {
                outMesh.SetVertices(vertexData.positions, 0, vertexOffset);
            }
            if ((attrMask & NormalAttrMask) > 0) {
                outMesh.SetNormals(vertexData.normals, 0, vertexOffset);
            }
            if ((attrMask & TangentAttrMask) > 0) {
                outMesh.SetTangents(vertexData.tangents, 0, vertexOffset);
            }
            if ((attrMask & Texcoord0AttrMask) > 0) {
                outMesh.SetUVs(0, vertexData.uv0, 0, vertexOffset);
            }
            if ((attrMask & ColorAttrMask) > 0) {
                outMesh.SetColors(vertexData.colors, 0, vertexOffset);
            }

            // Set before triangles: meshes above 65535 vertices need 32-bit indices, which the
            // 16-bit format cannot hold.
            outMesh.indexFormat = vertexOffset > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            outMesh.triangles = combinedIndices;

            return outMesh;
        }

        /// <summary>
        /// Transforms are taken relative to the inverse world matrix passed in, so merged vertices
        /// are expressed in the input root's local space. Submeshes are skipped when they are not
        /// triangles, have no material slot or have a null material.
        /// </summary>
        private void BakeLayer(Matrix4x4 inverseParentTransform, GameObject target, List<MeshRenderer> renderers) {
            var meshesByMaterial = new Dictionary<BatchableMeshKey, List<SubmeshInstance>>();

            foreach (var renderer in renderers) {
                var meshSubdata = renderer.GetComponent<MeshSubdata>();
                int metadataId = meshSubdata ? meshSubdata.metadataId : -1;
                var metadataIds = meshSubdata ? meshSubdata.metadataIds : null;
                Matrix4x4 relTransform = inverseParentTransform * renderer.transform.localToWorldMatrix;
                Mesh mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;

                if (mesh && mesh.subMeshCount > 1 && metadataIds != null) {
                    Debug.LogWarning("Encountered a mesh with > 1 submesh and a metadata ID map.  The results will most likely be incorrect.");
                }

                if (mesh) {
                    uint attrMask = GetMeshAttributeMask(mesh);
                    var materials = renderer.sharedMaterials;
                    // Submeshes beyond the number of materials are not batched, and materials
                    // beyond the number of submeshes are ignored.
                    int subMeshEnd = Math.Min(materials.Length, mesh.subMeshCount);

                    // Only handle triangle meshes for now
                    for (int i = 0; i < subMeshEnd; i++) {
                        if (mesh.GetTopology(i) != MeshTopology.Triangles) {
                            continue;
                        }

                        Material material = materials[i];

                        if (material == null) {
                            continue;
                        }

                        var key = new BatchableMeshKey {
                            material = material,
                            attributeMask = attrMask,
                        };

                        if (!meshesByMaterial.TryGetValue(key, out var meshList)) {
                            meshesByMaterial[key] = meshList = new List<SubmeshInstance>();
                        }

                        meshList.Add(new SubmeshInstance {
                            transform = relTransform,
                            mesh = mesh,
                            submeshIndex = i,
                            metadataId = metadataId,
                            metadataMap = metadataIds
                        });
                    }
                }
            }

            foreach (var kvp in meshesByMaterial) {
                SortedList<DisjointIntRange, int> combinedMetadataMap;
                // Each batch becomes one GameObject, named after its material and parented under
                // the layer target, holding the combined mesh and that material.
                var combineMesh = CombineMeshes(kvp.Key.attributeMask, kvp.Value, out combinedMetadataMap);
                var material = kvp.Key.material;
                string matName = material.name;

                if (string.IsNullOrEmpty(matName)) {
                    matName = "Material";
                }

                var mergedObject = new GameObject(matName);
                mergedObject.transform.SetParent(target.transform, false);
                mergedObject.AddComponent<MeshFilter>().sharedMesh = combineMesh;
                mergedObject.AddComponent<MeshRenderer>().sharedMaterial = material;

                if (combinedMetadataMap != null) {
                    var metadataIdMap = mergedObject.AddComponent<MeshSubdata>();
                    metadataIdMap.metadataIds = combinedMetadataMap;
                }
            }
        }

        /// <summary>
        /// Builds the output under a new Root. With a default layer, renderers whose layer set is
        /// empty go into that layer's object; otherwise they go straight under Root. The default
        /// layer object is destroyed again if nothing was baked into it.
        /// </summary>
        private GameObject BuildLayers(Transform inputParent) {
            var layerNames = (inputParent.GetComponent<Wild.AssetMetadata>())?.layerNames;
            GameObject parent = new GameObject("Root");
            GameObject outputObject = parent;
            if (defaultLayer >= 0) {
                outputObject = CreateLayerObj(parent.transform, defaultLayer, layerNames);
            }
            var layerMap = new Dictionary<int, (GameObject, object)>();
            Matrix4x4 parentInvTransform = inputParent.worldToLocalMatrix;

            foreach (var kvp in sortedRenderers) {
                var key = kvp.Key;
                var (objParent, objParentLayers) = LookupLayer(parent, outputObject, layerMap, key, layerNames);
                BakeLayer(parentInvTransform, objParent, kvp.Value);
            }
            if (defaultLayer >= 0 && outputObject.transform.childCount == 0) {
                UnityEngine.Object.DestroyImmediate(outputObject);
            }

            return parent;
        }

        /// <summary>
        /// Registers the empty set first, so renderers above any layer node have a list, and makes
        /// that list the starting point of the scan.
        /// </summary>
        void Reset() {
            sortedRenderers.Clear();
            currentRendererList = new List<MeshRenderer>();
            currentLayerSet.Clear();
            sortedRenderers[new SortedSet<int>()] = currentRendererList;
        }

        /// <summary>
        /// defaultLayer is stored before Reset and the scan because AddToLayerSet reads it. Each
        /// call returns a newly created Root.
        /// </summary>
        public GameObject Bake(GameObject obj, int defaultLayer = -1) {
            this.defaultLayer = defaultLayer;
            Reset();
            ScanMeshRenderers(obj.transform);

            return BuildLayers(obj.transform);
        }

        /// <summary>
        /// Scratch buffers shared by every CombineMeshes call on this instance, so an instance runs
        /// one bake at a time.
        /// </summary>
        private VertexData vertexData = new VertexData();
        private List<Vector3> inVec3 = new List<Vector3>();
        private List<Vector2> inVec2 = new List<Vector2>();
        private List<Vector4> inVec4 = new List<Vector4>();
        private List<Color32> inCol32 = new List<Color32>();

        class VertexData {
            public Vector3[] positions { get; private set; }
            public Vector3[] normals { get; private set; }
            public Vector4[] tangents { get; private set; }
            public Vector2[] uv0 { get; private set; }
            public Color32[] colors { get; private set; }

            /// <summary>
            /// Allocates only the requested channels that are missing or too short; for example, a
            /// 500-vertex batch after a 1000-vertex batch reuses the existing arrays.
            /// </summary>
            public void Allocate(uint attrMask, int vertexCount) {
                if ((attrMask & PositionAttrMask) > 0) {
                    if (positions == null || positions.Length < vertexCount) {
                        positions = new Vector3[vertexCount];
                    }
                }
                if ((attrMask & NormalAttrMask) > 0) {
                    if (normals == null || normals.Length < vertexCount) {
                        normals = new Vector3[vertexCount];
                    }
                }
                if ((attrMask & TangentAttrMask) > 0) {
                    if (tangents == null || tangents.Length < vertexCount) {
                        tangents = new Vector4[vertexCount];
                    }
                }
                if ((attrMask & Texcoord0AttrMask) > 0) {
                    if (uv0 == null || uv0.Length < vertexCount) {
                        uv0 = new Vector2[vertexCount];
                    }
                }
                if ((attrMask & ColorAttrMask) > 0) {
                    if (colors == null || colors.Length < vertexCount) {
                        colors = new Color32[vertexCount];
                    }
                }
            }

            public void Dispose() {
                positions = null;
                normals = null;
                tangents = null;
                uv0 = null;
                colors = null;
            }
        }
    }
}
