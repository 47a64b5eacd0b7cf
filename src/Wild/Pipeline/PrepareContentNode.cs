/*
 * Turns a freshly imported object into the shape the importer expects next, and reports whether
 * asset import nodes should run afterwards. For ordinary prop types, Run reduces a collection to
 * its single import space, removes every ContentMetadata under the import, moves each prop's layer
 * data onto its model root, and adds one new PropMetadata to the output. For GAME and PLACE types,
 * Run instead stamps the content id on the top space and may drop the collection around it.
 * CreateMaterialAssets can add one material prop per distinct material. Complete publishes both
 * outputs and finishes the node, either at the end of Run or later from a video seek callback.
 */
namespace Wild.Pipeline
{
    public class PrepareContentNode : ImporterPipelineNode
    {
        /// <summary>
        /// The order here must match the AddInPin calls in the constructor, because Run reads
        /// inputs by casting these values to pin indices.
        /// </summary>
        public enum InPins
        {
            IMPORT_OBJECT,
            PROPTYPE_STRING,
            IMPORTASSETS_FLAGS
        }

        /// <summary>
        /// Complete writes outputs by casting these values to indices, so the order must match the
        /// AddOutPin calls.
        /// </summary>
        public enum OutPins
        {
            IMPORT_OBJECT,
            REOPTIMIZE_BOOL
        }

        public override string friendlyName
        {
            get
            {
                return "Prepare raw asset";
            }
        }

        public PrepareContentNode() : base()
        {
            this.AddInPin(new GameObjectPin());
            this.AddInPin(new StringPin());
            this.AddInPin(new ImporterPipelineValuePin<ImportAssetsFlags>());
            this.AddOutPin(new GameObjectPin());
            // Indicates whether the asset should be reoptimized after the node has been executed
            this.AddOutPin(new BooleanPin());
        }

        /// <summary>
        /// Gets the import space from the content's spaces. Zero spaces throws a PipelineException,
        /// and more than one logs a warning and uses the first.
        /// </summary>
        private static SpaceMetadata GetImportSpace(ContentMetadata contentMeta)
        {
            var sm = new System.Collections.Generic.List<SpaceMetadata>(1);
            contentMeta.GetSpaces(sm);
            if (sm.Count == 0)
            {
                throw new PipelineException("No space found to import as asset", (string)null);
            }
            if (sm.Count > 1)
            {
                UnityEngine.Debug.LogWarning("More than one space found when importing content as an asset.  " +
                    "The first space found will be used.");
            }
            return sm[0];
        }

        /// <summary>
        /// Adds one child object under dst for each distinct material found on MeshRenderers
        /// beneath src's source props. Each child gets a unit BoxCollider and a PropMetadata of
        /// type MATERIAL that is its own source and is parented to dst.
        /// </summary>
        public static void CreateMaterialAssets(ContentMetadata dst, ContentMetadata src = null)
        {
            // Uses Unity's object truth test, so a null or destroyed src falls back to dst.
            src = src ? src : dst;

            // The set removes duplicates, so a material shared by ten renderers still yields one
            // material asset.
            var materialsFound = new System.Collections.Generic.HashSet<UnityEngine.Material>();
            var propsInSrc = src.GetSourceProps();
            var rendererList = new System.Collections.Generic.List<UnityEngine.MeshRenderer>();
            foreach (var propInSrc in propsInSrc)
            {
                // One list is reused for every prop and cleared after each prop's renderers are
                // merged into the set.
                propInSrc.GetComponentsInChildren<UnityEngine.MeshRenderer>(rendererList);
                foreach (var renderer in rendererList) { materialsFound.UnionWith(renderer.sharedMaterials); }
                rendererList.Clear();
            }
            foreach (var material in materialsFound)
            {
                var go = ModelImportNode.CreateMaterialObject(material);
                // Passing false keeps the new object's local transform values as they are, now
                // relative to dst.
                go.transform.SetParent(dst.transform, false);
                go.AddComponent<UnityEngine.BoxCollider>().size = UnityEngine.Vector3.one;
                var pm = go.AddComponent<PropMetadata>();
                pm.source = pm; // PropMetadata itself is a source.
                pm.propType = Prop.PropType.MATERIAL.ToString();
                pm.modelRoot = pm.transform;
                // Though usually similar, this is not the same as src.IsTopLevel, due to the special
                // case of createMaterialAssets.
                pm.parent = dst;
            }
        }

        /// <summary>
        /// Sets both output pins and then calls Finish with no error. This must run once per Run:
        /// either at the end of Run, or from the video seek handler when that path is taken.
        /// </summary>
        public void Complete(UnityEngine.GameObject outObj, bool reoptimize)
        {
            outPins[(int)OutPins.IMPORT_OBJECT].data = outObj;
            outPins[(int)OutPins.REOPTIMIZE_BOOL].data = reoptimize;
            Finish(new NodeResult(null));
        }

        /// <summary>
        /// Every failure inside the try, including bad pin casts and an unknown prop type name, is
        /// reported through Finish with the exception instead of being thrown.
        /// </summary>
        public override void Run(RunArgs args)
        {
            Begin();
            try
            {
                // Inputs
                var importObj = (UnityEngine.GameObject)this.inPins[(int)InPins.IMPORT_OBJECT].data;
                var propType = (string)this.inPins[(int)InPins.PROPTYPE_STRING].data;
                var importAssetsFlags = (ImportAssetsFlags)this.inPins[(int)InPins.IMPORTASSETS_FLAGS].data;
                // Enum.Parse throws for a name that is not a PropType member, and the catch below
                // turns that into a failed NodeResult.
                var pt = (Prop.PropType)System.Enum.Parse(typeof(Prop.PropType), propType);
                bool importCollection = importAssetsFlags.HasFlag(ImportAssetsFlags.Collection);
                bool extractMaterials = importAssetsFlags.HasFlag(ImportAssetsFlags.Materials);

                // Outputs
                var outObj = importObj;
                // Stays false unless content metadata was found on the ordinary-prop path, and is
                // passed to the REOPTIMIZE_BOOL output.
                bool runAssetImportNodes = false;
                // Set to false when a video seek handler will call Complete later, so Complete is
                // not called twice.
                bool runOutput = true;

                // Other locals
                var importMeta = importObj.GetComponent<ImportMetadata>();
                var contermMeta = importObj.GetComponent<ContentMetadata>();
                {
                    // Types other than GAME and PLACE are rebuilt as a single prop on outObj.
                    if (pt != Prop.PropType.GAME && pt != Prop.PropType.PLACE)
                    {
                        int layerId = -1; // Use first default layer encountered, if any. -1 means unset.
                        AssetMetadata assetMeta = null;
                        if ((bool)contermMeta)
                        {
                            if (contermMeta.IsCollection)
                            {
                                var importSpace = GetImportSpace(contermMeta);
                                outObj = importSpace.gameObject;
                                outObj.name = importObj.name;
                                importMeta?.CloneTo(outObj);
                            }
                            // Intermediate nodes below collection, if any, must be merged to meet Host v3 tree assumptions.
                            var allPropMeta = new System.Collections.Generic.List<ContentMetadata>();
                            importObj.GetComponentsInChildren<ContentMetadata>(allPropMeta);
                            foreach (var contermMetaLocal in allPropMeta)
                            {
                                var propMeta = contermMetaLocal as PropMetadata;
                                if ((bool)propMeta)
                                {
                                    // The first PropMetadata with a non-negative defaultLayer sets
                                    // the layer. For example, defaults of -1, 2 and 5 in visit
                                    // order give layerId 2.
                                    if (layerId < 0 && propMeta.defaultLayer >= 0) { layerId = propMeta.defaultLayer; }
                                    var layerIndices = propMeta.inheritedLayers;
                                    // An inheritedLayers array of {3} adds NodeData with
                                    // layerIndex 3, while {1, 4} adds CombinedNodeData holding
                                    // both indices. A null or empty array adds nothing.
                                    if (layerIndices != null && layerIndices.Length > 0)
                                    {
                                        // Only manually constructed assets may place geometry in multiple layers, so put
                                        // the metadata on the renderable node.
                                        if (layerIndices.Length > 1)
                                        {
                                            propMeta.modelRoot.gameObject.AddComponent<CombinedNodeData>().layerIndices =
                                                layerIndices;
                                        }
                                        else
                                        {
                                            propMeta.modelRoot.gameObject.AddComponent<NodeData>().layerIndex =
                                                layerIndices[0];
                                        }
                                    }
                                    // Keeps the first non-null AssetMetadata found on a prop's
                                    // model root. A null result leaves assetMeta null, so the next
                                    // prop is tried.
                                    if (assetMeta == null)
                                    {
                                        assetMeta = propMeta.modelRoot.GetComponent<AssetMetadata>();
                                    }
                                }
                                // Every ContentMetadata on importObj or beneath it is removed,
                                // PropMetadata included. This leaves the PropMetadata added below
                                // as the prop's only metadata.
                                UnityEngine.Object.DestroyImmediate(contermMetaLocal);
                            }
                            runAssetImportNodes = true;
                        }
                        // The new PropMetadata is always added, even when no ContentMetadata was
                        // present.
                        var outProp = outObj.AddComponent<PropMetadata>();
                        outProp.source = outProp; // PropMetadata itself is a source.
                        outProp.modelRoot = outObj.transform;
                        outProp.propType = propType;
                        outProp.id = args.GetString("createcontent:contentid");
                        outProp.defaultLayer = layerId;
                        // Unity's object truth test skips the copy when no AssetMetadata was
                        // found.
                        if (assetMeta)
                        {
                            outObj.AddComponent<AssetMetadata>().CloneFrom(assetMeta);
                        }
                        var vp = outObj.GetComponent<UnityEngine.Video.VideoPlayer>();
                        const string fileUrlPrefix = "file://";
                        if (vp && !string.IsNullOrEmpty(vp.url) && vp.url.StartsWith(fileUrlPrefix, System.StringComparison.OrdinalIgnoreCase))
                        {
                            var url = vp.url;
                            outProp.videoFile = url.Substring(fileUrlPrefix.Length);

                            UnityEngine.Video.VideoPlayer.EventHandler seekHandler = null;
                            // The handler unsubscribes itself first, so it runs once. It then
                            // pauses and steps the player forward before completing the node with
                            // the same outputs the synchronous path would use.
                            seekHandler = (l) =>
                            {
                                l.seekCompleted -= seekHandler;
                                l.Pause();
                                l.StepForward();
                                Complete(outObj, runAssetImportNodes);
                            };
                            vp.seekCompleted += seekHandler;
                            // Setting time starts a seek, and the seekCompleted event raised when
                            // it ends runs the handler above.
                            vp.time = 0.03333333333333333; // Second frame.
                            runOutput = false; // prevent execution of Finish below.
                        }
                    }
                    else
                    {
                        // GAME and PLACE types need an import space, and it receives the content
                        // id from the run arguments.
                        var spTop = GetImportSpace(contermMeta);
                        if ((bool)spTop)
                        {
                            spTop.id = args.GetString("createcontent:contentid");
                        }
                        // When the Collection flag is off but the content is a collection, the
                        // result is narrowed to the top space.
                        if (!importCollection && contermMeta.IsCollection)
                        {
                            // An exporter may overlay the source prop geometry on a copy of the collection. Discard
                            // it so that accessing the prop's model does not find multiple copies.
                            spTop.RemapSourcePropsToSubtree();
                            // Without material extraction, the space becomes the output and
                            // contermMeta points at it, so the material check below sees the
                            // space.
                            if (!extractMaterials)
                            {
                                outObj = spTop.gameObject;
                                outObj.name = importObj.name;
                                contermMeta = spTop;
                                importMeta?.CloneTo(outObj);
                            }
                            else
                            {
                                // With material extraction, every library item except the top
                                // space is detached and destroyed, so the collection stays the
                                // target for CreateMaterialAssets.
                                var contentChildren = new System.Collections.Generic.List<ContentMetadata>(
                                    contermMeta.transform.childCount);
                                contermMeta.GetLibraryItems(contentChildren);
                                foreach (var contentChild in contentChildren)
                                {
                                    if (contentChild != spTop)
                                    {
                                        contentChild.transform.SetParent(null, false);
                                        UnityEngine.Object.DestroyImmediate(contentChild.gameObject);  // Discard uninteresting stuff.
                                    }
                                }
                            }
                        }
                    }
                    // Materials are only created when the Materials flag is set and the current
                    // contermMeta is a collection. Otherwise a warning is logged.
                    if (extractMaterials)
                    {
                        if (contermMeta.IsCollection)
                        {
                            // No source is passed, so materials are collected from this same
                            // content and added under it.
                            CreateMaterialAssets(contermMeta);
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning("Importing materials was requested, but target is not a collection.");
                        }
                    }
                }
                if (runOutput) Complete(outObj, runAssetImportNodes);
            }
            catch (System.Exception e)
            {
                Finish(new NodeResult(e));
            }
        }
    }
}
