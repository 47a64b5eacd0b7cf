/*
 * Holds per-asset metadata and the runtime data behind per-triangle metadata highlighting.
 * AssetMetadata carries import info, layer names and an AssetSharedRuntimeData. That runtime data
 * maps metadata ids to dense indices and owns one highlight material variant per original renderer
 * material, shared among its users by a count. When the materials are first built, each renderer's
 * MeshSubdata supplies a MeshSharedRuntimeData, which turns its triangle-range-to-id list into a
 * GPU buffer of one metadata index per triangle; the highlight materials bind that buffer. Ids
 * should be registered before the materials are built, because unregistered ids map to the unknown
 * index, one past the last registered.
 */
namespace Wild
{
    using Port;
    using UnityEngine;
    using Material = UnityEngine.Material;
    using System.Collections.Generic;
    using Wild.Assets;
    using Wild.Utils;
    
    public class AssetMetadata : MonoBehaviour
    {
        public string importFilename;   // the filename used to import this object, if any
        public string importGUID;       // the persistent identifier used for this asset, if any
        public string[] layerNames;     // the layer names for each object, or null if it doesn't have layers
        
        public Trail? metadataTrail;

        public AssetSharedRuntimeData runtimeData;

        public bool hasLayers => (layerNames != null) && (layerNames.Length > 0);
        public bool hasImportData => !string.IsNullOrEmpty(importGUID) && !string.IsNullOrEmpty(importFilename);

        /// <summary>
        /// Copies references only: the layerNames array and runtimeData end up shared, so both
        /// components use the same materials and the same user count.
        /// </summary>
        public void CloneTo(AssetMetadata dst)
        {
            dst.layerNames = layerNames;
            dst.metadataTrail = metadataTrail;
            dst.runtimeData = runtimeData;
            dst.importFilename = importFilename;
            dst.importGUID = importGUID;
        }

        /// <summary>
        /// Returns this, so the call can be chained after AddComponent.
        /// </summary>
        public AssetMetadata CloneFrom(AssetMetadata src)
        {
            layerNames = src.layerNames;
            metadataTrail = src.metadataTrail;
            runtimeData = src.runtimeData;
            importFilename = src.importFilename;
            importGUID = src.importGUID;
            return this;
        }
    }

    public class AssetSharedRuntimeData
    {
        public const int InvalidMetadataIndex = -1;
        
        /// <summary>
        /// Null until AllocMetadata runs. metadataCount, RegisterMetadataId and GetMetadataIndex
        /// dereference it, so they need AllocMetadata first.
        /// </summary>
        private Dictionary<int, int> metadataIndexMap = null;
        /// <summary>
        /// Counts InitMaterials calls not yet matched by ShutdownMaterials.
        /// </summary>
        private int materialUsers = 0;

        public readonly MaterialVariantRegistry materialVariants;

        private ComputeBuffer[] metadataIndexBuffers;

        public AssetSharedRuntimeData(MaterialVariantRegistry materialVariantRegistry)
        {
            materialVariants = materialVariantRegistry;
        }

        public int metadataCount => metadataIndexMap.Count;
        
        /// <summary>
        /// Throws on a second call. The capacity only presizes the dictionary.
        /// </summary>
        public void AllocMetadata(int capacity)
        {
            if (metadataIndexMap != null)
            {
                throw new System.Exception("Metadata index map has already been allocated");
            }
            
            metadataIndexMap = new Dictionary<int, int>(capacity);
        }

        /// <summary>
        /// Indices are dense and assigned in first-seen order. Registering 42, 7, 42 returns 0, 1,
        /// 0 and leaves the count at 2.
        /// </summary>
        public int RegisterMetadataId(int id)
        {
            if (!metadataIndexMap.TryGetValue(id, out var index))
            {
                index = metadataIndexMap.Count;
                metadataIndexMap.Add(id, index);
            }
            return index;
        }

        public void RegisterMetadataIds(IEnumerable<int> ids)
        {
            foreach (var id in ids)
            {
                RegisterMetadataId(id);
            }
        }

        public int GetMetadataIndex(int id)
        {
            // Unregistered ids return -1.
            return (metadataIndexMap.TryGetValue(id, out var index)) ? index : InvalidMetadataIndex;
        }

        /// <summary>
        /// Both arrays are indexed [renderer][material slot], in the order of the renderers passed
        /// to InitMaterials.
        /// </summary>
        public Material[][] originalMaterials { get; private set; } = null;
        public Material[][] highlightMaterials { get; private set; } = null;

        /// <summary>
        /// Builds everything only while originalMaterials is null. Later calls just add a user and
        /// ignore their renderers, so callers must pass the same renderers in the same order.
        /// </summary>
        public void InitMaterials(Renderer[] renderers)
        {
            var n = renderers.Length;
            if (originalMaterials == null)
            {
                // If the original materials are null, then assume that all other data is null.
                originalMaterials = new Material[n][];
                highlightMaterials = new Material[n][];

                metadataIndexBuffers = new ComputeBuffer[n];

                for (var j = 0; j < renderers.Length; ++j)
                {
                    var renderer = renderers[j];
                    var originalMats = renderer.sharedMaterials;
                    originalMaterials[j] = originalMats;

                    var highlightMats = new Material[originalMats.Length];

                    var meshSubdata = renderer.GetComponent<MeshSubdata>();
                    var meshRuntimeData = meshSubdata?.runtimeData;

                    // Always call InitMetadataHighlight once for each subobject
                    meshRuntimeData?.InitMetadataHighlight(this, meshSubdata);
                    
                    for (var i = 0; i < originalMats.Length; ++i)
                    {
                        // Every slot gets its own variant, even when its mesh has no runtime data.
                        // Such a variant simply lacks the highlight setup.
                        var highlightMat = materialVariants.CreateVariant(originalMats[i]);

                        ComputeBuffer metadataIndexBuffer = null;
                        if (meshRuntimeData != null)
                        {
                            // The buffer is kept per renderer so that RepairMaterials can bind it
                            // again. The highlight keyword is enabled and instancing turned off
                            // for this material. The highlight colors are read from the current
                            // theme at build time.
                            metadataIndexBuffers[j] = metadataIndexBuffer = meshRuntimeData.metadataIndexBuffer;

                            highlightMat.enableInstancing = false;
                            highlightMat.EnableKeyword("_WILD_METADATA_HIGHLIGHT");
                            highlightMat.SetBuffer("highlightIndexBuffer", metadataIndexBuffer);

                            highlightMat.SetColor("_HighlightSelectedColor", Wildspace.currentMaterials._selectedColor);
                            highlightMat.SetColor("_HighlightFocusedColor", Wildspace.currentMaterials._highlightColor);
                        }

                        highlightMats[i] = highlightMat;
                    }

                    highlightMaterials[j] = highlightMats;
                }
            }
            
            // Increment the number of users of the material set
            materialUsers += 1;
        }

        // If one of the buffers becomes null for some reason during init, we may need to repair this.
        // This only happens if the metadata gets destroyed before init is called and the GC reclaims the buffer
        public void RepairMaterials()
        {
            // Binds each renderer's stored buffer and the current theme colors onto all of its
            // highlight materials again. It does nothing before InitMaterials or after the last
            // shutdown.
            if (highlightMaterials != null)
            {
                for (var j = 0; j < highlightMaterials.Length; ++j)
                {
                    var highlightMatsJ = highlightMaterials[j];
                    var metadataIndexBuffer = metadataIndexBuffers[j];
                    foreach (var highlightMat in highlightMatsJ)
                    {
                        highlightMat.SetBuffer("highlightIndexBuffer", metadataIndexBuffer);
                        highlightMat.SetColor("_HighlightSelectedColor", Wildspace.currentMaterials._selectedColor);
                        highlightMat.SetColor("_HighlightFocusedColor", Wildspace.currentMaterials._highlightColor);
                    }
                }
            }
        }

        public void ShutdownMaterials(Renderer[] renderers)
        {
            // Calls beyond the user count are ignored. Only the last user destroys the variants,
            // releases each mesh's highlight buffer and nulls the arrays, so the next
            // InitMaterials rebuilds them.
            if (materialUsers > 0)
            {
                materialUsers -= 1;
                if (materialUsers == 0)
                {
                    for (var j = 0; j < highlightMaterials.Length; ++j)
                    {
                        var highlightMatsJ = highlightMaterials[j];

                        for (var i = 0; i < highlightMatsJ.Length; ++i)
                        {
                            var highlightMat = highlightMatsJ[i];
                            // This highlight matrial must be cleaned up somehow
                            materialVariants.DestroyVariant(highlightMat);
                        }
                    }

                    // Make sure that we're forgetting about all of these materials so that GC can work
                    originalMaterials = null;
                    highlightMaterials = null;
                    
                    // Each renderer's MeshSharedRuntimeData is released once here, matching the
                    // single InitMetadataHighlight call made for it during the build.
                    for (var i = 0; i < renderers.Length; ++i)
                    {
                        var renderer = renderers[i];
                        
                        var meshSubdata = renderer.GetComponent<MeshSubdata>();
                        var meshRuntimeData = meshSubdata?.runtimeData;

                        meshRuntimeData?.ShutdownMetadataHighlight();
                    }
                }
            }
        }
    }



    /// <summary>
    /// Per-mesh runtime data, counted by references: the first InitMetadataHighlight builds the
    /// per-triangle index buffer, and the last ShutdownMetadataHighlight disposes it.
    /// </summary>
    public class MeshSharedRuntimeData
    {
        // The data for the metadata buffer
        public ComputeBuffer metadataIndexBuffer { get; private set; } = null;

        private int refCount = 0;

        public void InitMetadataHighlight(AssetSharedRuntimeData assetRuntimeData, MeshSubdata meshSubdata)
        {
            // The buffer is built only for the first reference and only when a range list exists.
            // A mesh with just a single metadataId gets no buffer, but the count still rises.
            if (refCount == 0 && meshSubdata.metadataIds != null)
            {
                var unknownMetaIndex = assetRuntimeData.metadataCount;
                
                var metadataIds = meshSubdata.metadataIds;
                // The triangle count comes from the end of the last range in the sorted list,
                // divided by 3: an end of 300 gives 100 triangles.
                var numTris = metadataIds.Keys[metadataIds.Count - 1].end / 3;
                var metaIndices = new int[numTris];

                // Iterate through all of the ids
                var indicesIndex = 0;
                foreach (var kv in metadataIds)
                {
                    // Example: ranges [0,30) with id 5 and [60,90) with id 9, where only 5 is
                    // registered (as index 0, count 1). Triangles 0–9 get 0, triangles 10–19 get
                    // the unknown index 1 as gap fill, and triangles 20–29 also get 1 because id 9
                    // is not registered.
                    var tsI = kv.Key.start / 3;
                    var teI = kv.Key.end / 3;
                    var id = kv.Value;
                    
                    // Add the unknown fill
                    for (; indicesIndex < tsI; ++indicesIndex)
                    {
                        metaIndices[indicesIndex] = unknownMetaIndex;
                    }

                    // Fill in the current range
                    var index = assetRuntimeData.GetMetadataIndex(id);
                    if (index == AssetSharedRuntimeData.InvalidMetadataIndex) {
                        index = unknownMetaIndex;
                    }
                    for (; indicesIndex < teI; ++indicesIndex)
                    {
                        metaIndices[indicesIndex] = index;
                    }
                }

                // One 4-byte int per triangle.
                metadataIndexBuffer = new ComputeBuffer(numTris, 4);
                metadataIndexBuffer.SetData(metaIndices);
            }

            // Increment the reference count
            refCount += 1;
        }

        /// <summary>
        /// The buffer is disposed when the last reference is released. Calls made once the count is
        /// zero are ignored.
        /// </summary>
        public void ShutdownMetadataHighlight()
        {
            if (refCount > 0)
            {
                if (refCount == 1)
                {
                    metadataIndexBuffer.Dispose();
                }
                refCount -= 1;
            }
        }
    }

    /// <summary>
    /// Describes a mesh's metadata either as a single metadataId or as a sorted map from
    /// triangle-index ranges to ids.
    /// </summary>
    public class MeshSubdata : MonoBehaviour
    {
        public int metadataId = -1;
        public SortedList<DisjointIntRange, int> metadataIds = null;
        
        public MeshSharedRuntimeData runtimeData;

        /// <summary>
        /// The range map takes precedence. Otherwise the single id is used if it is not negative;
        /// otherwise the result is empty.
        /// </summary>
        public IEnumerable<int> metadataIdValues
        {
            get {
                if (metadataIds != null) {
                    return metadataIds.Values;
                } else if (metadataId >= 0) {
                    return new int[] { metadataId };
                }
                return System.Linq.Enumerable.Empty<int>();
            }
        }
    }

}
