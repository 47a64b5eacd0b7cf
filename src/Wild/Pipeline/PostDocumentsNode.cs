/*
 * Posts document data for each uploaded asset, then passes the import object through. Run reads a
 * documents file name from the run args. When one is given, it maps the wref of each source prop's
 * GLTFX content reference to the AssetMetadata on that prop's model root. The coroutine sends one
 * SetDocuments request per map entry, built from the documents file plus the element ids found on
 * that asset's MeshSubdata components, with at most 16 requests in flight. OnDocumentsPosted
 * counts completions, updates progress, frees a slot, and finishes the node after the last request
 * or at the first error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Wild.Unity;
using Port;

namespace Wild.Pipeline {
    public class PostDocumentsNode : ImporterPipelineNode {
        public const string DocumentsFile = "documents";

        public enum InPins { IMPORT_OBJECT };
        public enum OutPins { IMPORT_OBJECT };

        public override string friendlyName {
            get {
                return "Post Documents";
            }
        }

        private readonly DocumentConstraints FieldConstraints = new DocumentConstraints {
            fieldLimit = 300,
            truncationMessage = "... (too long)"
        };

        public Dictionary<string, AssetMetadata> assetMap = new Dictionary<string, AssetMetadata>();

        private GameObject importObj;

        /// <summary>
        /// Slots left for new requests: the coroutine takes one before each SetDocuments call and
        /// OnDocumentsPosted returns one, so at most 16 run at once.
        /// </summary>
        private int maxConcurrentRequests = 16;

        string documentsFile;
        int requestsCompleted;

        public PostDocumentsNode() {
            AddInPin(new GameObjectPin());
            AddOutPin(new GameObjectPin());
        }

        /// <summary>
        /// Union of metadataIdValues across all MeshSubdata under the asset. Duplicates collapse,
        /// and the array order follows the HashSet.
        /// </summary>
        private int[] CollectElementIds(AssetMetadata am) {
            var sidEncountered = new HashSet<int>();
            var records = new List<MeshSubdata>();
            am.GetComponentsInChildren(records);
            foreach (var record in records) {
                sidEncountered.UnionWith(record.metadataIdValues);
            }
            return sidEncountered.ToArray();
        }

        /// <summary>
        /// Callbacks after cancel are ignored. Example: with 4 assets, the third success sets
        /// progress to 0.75, and the fourth sets the output and finishes.
        /// </summary>
        private void OnDocumentsPosted(Exception err) {
            if (canceled) {
                return;
            }
            if (err != null) {
                Finish(new NodeResult(err));
                return;
            }
            progress.SetSegment(progressSegment, ++requestsCompleted / (double)assetMap.Count);
            ++maxConcurrentRequests;
            if (requestsCompleted == assetMap.Count) {
                outPins[0].data = importObj;
                Finish(new NodeResult());
            }
        }

        private IEnumerator RunWorkCoroutine(RunArgs args, Api port) {
            var sdi = SetDocumentsInput.FromFile(documentsFile, FieldConstraints);
            foreach (var kvp in assetMap) {
                var trail = new Trail(new[] { kvp.Key });
                var am = kvp.Value;
                var elementIds = CollectElementIds(am);
                var elementIdStrings = Array.ConvertAll(elementIds, i => i.ToString());
                // Waits frame by frame for a free slot, and stops issuing requests if the node
                // stops being active in the meantime.
                while (maxConcurrentRequests == 0) {
                    yield return null;
                    if (!active) {
                        yield break;
                    }
                }
                --maxConcurrentRequests;
                port.SetDocuments(trail, sdi.WithElements(elementIdStrings), OnDocumentsPosted, this);
            }
        }

        public void RunWork(RunArgs args, Api port) {
            // No documents file, or no matching props, leaves the map empty, so the node passes
            // the object through and finishes at once.
            if (assetMap.Count <= 0) {
                outPins[0].data = importObj;
                Finish(new NodeResult());
                return;
            }
            args.coroutineRunner.StartCoroutine(RunWorkCoroutine(args, port));
        }

        public override void Run(RunArgs args) {
            Begin();

            try {
                importObj = (GameObject)inPins[(int)InPins.IMPORT_OBJECT].data;
                documentsFile = args.GetString(DocumentsFile);
                Api port = PortSdk.Instance.port;
                if (!string.IsNullOrEmpty(documentsFile)) {
                    var props = new List<PropMetadata>();
                    importObj.GetComponentsInChildren<PropMetadata>(props);
                    foreach (var prop in props) {
                        // Only props that are their own source and whose model root has
                        // AssetMetadata are posted. The am != null check also drops destroyed
                        // components through Unity's equality operator.
                        if (prop.source == prop && prop.modelRoot.GetComponent<AssetMetadata>() is AssetMetadata am && am != null) {
                            var gltf = port.FindContent(prop.id)
                                            .FindRef("GLTFX");
                            // When props share the same GLTFX wref, the first asset found is kept.
                            if (!assetMap.ContainsKey(gltf.wref)) {
                                assetMap.Add(gltf.wref, am);
                            }
                        }
                    }
                }
                RunWork(args, port);
            } catch (Exception e) {
                Finish(new NodeResult(e));
            }
        }
    }
}
