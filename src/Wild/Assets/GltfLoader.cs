/*
 * Loads a glTF or GLB file into mock Unity game objects, materials and meshes, in three stages
 * that run as separate work items. LoadOn starts a download; when the file arrives, ParserWork
 * parses the JSON and reads the embedded buffers and images on the download thread.
 * ParserWorkOutput then builds every material, subscribes to any external buffer files, and starts
 * SceneWork only once every buffer is present. SceneWork builds mesh attributes, meshes and the
 * node tree, and pushes one output per root node and a final finished output. A GltfCoordinator
 * created per load is shared by all stages and carries the parsed root, the buffers, the layer
 * names, the material builder and the report.
 */
namespace Wild.Assets
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Loading;
    using Mock.Unity;
    //using Mock.Unity.Geom;
    using Newtonsoft.Json.Linq;
    using Port;
    using Port.Work;
    using UnityEngine;
    using UnityGLTF;
    using UnityGLTF.Cache;
    using UnityGLTF.Extensions;
    using Utils;
    using GltfExtensions;
    //using Loader;
    //using URI;
    using Material = UnityEngine.Material;
    using Color = UnityEngine.Color;
    using Texture = UnityEngine.Texture;
    using Texture2D = UnityEngine.Texture2D;
    using Worker = Port.Worker;
    using AssetMetadata = Wild.AssetMetadata;
    using NodeData = Wild.NodeData;
    using MeshSubdata = Wild.MeshSubdata;

    /// <summary>
    /// Entry point that turns a GameObjectStatus into a running load; the nested classes hold all
    /// per-load state, so one loader instance can serve many loads at once.
    /// </summary>
    public class GltfLoader : IGameObjectLoader
    {
        /// <summary>
        /// Per-load hub shared by the parser, the output stage and the scene stage. It owns the
        /// parsed root and embedded data, collects log messages into one report attached to the
        /// status, and holds the byte-listener handles so they can be released when the load
        /// finishes.
        /// </summary>
        private class GltfCoordinator : ICoordinator
        {
            private GameObjectStatus status;

            /// <summary>
            /// Set by ParserWorkOutput after materials are built; stays null if the load stops
            /// before that, which is why NodeAdded and Finished check it.
            /// </summary>
            internal MaterialIncremental minc;
            private Report report;

            /// <summary>
            /// Count of handles stored so far in bufferListeners; Finished compares it with the
            /// array length to tell whether every expected external buffer was subscribed.
            /// </summary>
            private int addedBufferListeners = 0;
            /// <summary>
            /// Sized once by SetBufferCount to the number of external (non-embedded) buffers, then
            /// filled in order by AddBufferRef.
            /// </summary>
            private ByteStatus.ListenerHandle[] bufferListeners;

            public GLTF.Schema.GLTFRoot root { get; private set; }

            public Bytes[] buffers { get; private set; }
            public Bytes[] images { get; private set; }
            /// <summary>
            /// Layer names read from the root layers extension by ProcessLayers; stays null when
            /// the file has no such extension.
            /// </summary>
            public string[] layers { get; private set; }

            /// <summary>
            /// The report is attached to the status immediately, so messages logged later through
            /// LogMessage or LogException show up on that status.
            /// </summary>
            public GltfCoordinator(GameObjectStatus s)
            {
                this.report = new Report();
                this.status = s;
                this.status.AddReport(this.report);
            }

            /// <summary>
            /// Forwards each created node to the material builder when one exists; before materials
            /// are built the call is ignored.
            /// </summary>
            public void NodeAdded(UnityGameObject obj)
            {
                if (this.minc != null)
                {
                    this.minc.NodeAdded(obj);
                }
            }

            /// <summary>
            /// Marks the material builder as having no more work, then drops the external buffer
            /// subscriptions. Release happens only when the number of added handles equals the
            /// number announced by SetBufferCount; otherwise an error is logged and the handles
            /// stay registered.
            /// </summary>
            public void Finished()
            {
                if (this.minc != null)
                {
                    this.minc.more = false;
                }

                if (this.addedBufferListeners == this.bufferListeners.Length)
                {
                    this.ReleaseBuffers();
                }
                else
                {
                    UnityEngine.Debug.LogError("GltfCoordinator.Finished called before all buffer refs were added");
                }
            }

            /// <summary>
            /// Must be called exactly once, before any AddBufferRef, with the number of external
            /// buffers; a second call is logged and ignored so the existing handles are not lost.
            /// </summary>
            public void SetBufferCount(int count)
            {
                if (this.bufferListeners != null)
                {
                    UnityEngine.Debug.LogError("SetBufferCount called more than once");
                    return;
                }

                this.bufferListeners = new ByteStatus.ListenerHandle[count];
            }

            /// <summary>
            /// Stores handles in arrival order; once the announced count is reached further handles
            /// are logged and dropped rather than overflowing the array.
            /// </summary>
            public void AddBufferRef(ByteStatus.ListenerHandle listenerHandle)
            {
                if (this.addedBufferListeners >= this.bufferListeners.Length)
                {
                    UnityEngine.Debug.LogError("Aded more buffer refs than expected");
                    return;
                }

                this.bufferListeners[this.addedBufferListeners++] = listenerHandle;
            }

            /// <summary>
            /// Removes every stored listener from the shared file registry so the downloaded buffer
            /// bytes can be released.
            /// </summary>
            private void ReleaseBuffers()
            {
                foreach (var lid in this.bufferListeners)
                {
                    Wildspace.fileRegistry.RemoveByteListener(lid);
                }
            }

            /// <summary>
            /// Logging is serialized with a lock on the report because the parser, output and scene
            /// stages can call into the same coordinator from different work items.
            /// </summary>
            public void LogMessage(string msg)
            {
                lock (this.report)
                {
                    this.report.LogMessage(msg);
                }
            }

            public void LogException(Exception e)
            {
                lock (this.report)
                {
                    this.report.LogException(e);
                }
            }

            /// <summary>
            /// Reads every buffer that lives inside the file itself and returns an array indexed
            /// like the glTF buffer list. A base64 data URI is decoded; an empty URI means the
            /// binary chunk of a GLB, read after seeking to chunk i; any other URI is an external
            /// file and is left null for the output stage to download. Returns null when the list
            /// is empty or nothing could be read, so callers must handle a null array as well as
            /// null entries.
            /// </summary>
            private Bytes[] GetBuffers(System.IO.Stream stream, List<GLTF.Schema.Buffer> src)
            {
                if (src == null || src.Count < 1)
                {
                    return null;
                }

                Bytes[] result = null;

                for (int i = 0; i < src.Count; i++)
                {
                    var gltfBuffer = src[i];
                    if (gltfBuffer == null)
                    {
                        continue;
                    }

                    byte[] bytes;
                    // A non-empty URI is either inline base64 data or a reference to another file;
                    // only the first kind is handled here.
                    if (!string.IsNullOrEmpty(gltfBuffer.Uri))
                    {
                        if (!URIHelper.IsBase64Uri(gltfBuffer.Uri))
                        {
                            continue;
                        }
                        URIHelper.TryParseBase64(gltfBuffer.Uri, out var parsedBytes);
                        bytes = parsedBytes;
                        if (bytes == null)
                        {
                            continue;
                        }
                        // The result array is allocated lazily, so a file whose buffers are all
                        // external yields null instead of an all-null array.
                        if (result == null)
                        {
                            result = new Bytes[src.Count];
                        }

                        result[i] = new Bytes { data = bytes, offset = 0 };
                    }
                    else
                    {
                        // SeekToBinaryChunk leaves the stream at the start of the chunk data, and
                        // that position is kept as the buffer's offset within the file.
                        GLTF.GLTFParser.SeekToBinaryChunk(stream, i, 0);
                        var offset = stream.Position;
                        // Rejects negative lengths and lengths past the end of the stream before
                        // allocating; for example a declared length of 1000 with only 600 bytes
                        // left after the chunk start throws here instead of reading a short
                        // buffer.
                        if (gltfBuffer.ByteLength < 0 || gltfBuffer.ByteLength > stream.Length - offset)
                        {
                            throw new Exception("Can't read buffer " + i);
                        }
                        bytes = new byte[gltfBuffer.ByteLength];
                        // A single Read is required to return the full length; a short read is
                        // treated as a corrupt file and aborts parsing.
                        if (stream.Read(bytes, 0, gltfBuffer.ByteLength) != gltfBuffer.ByteLength)
                        {
                            throw new Exception("Can't read buffer " + i);
                        }
                        if (result == null)
                        {
                            result = new Bytes[src.Count];
                        }

                        result[i] = new Bytes { data = bytes, offset = offset };
                    }
                }

                return result;
            }

            /// <summary>
            /// Copies out the bytes of each image stored in a buffer view of an embedded buffer,
            /// producing an array aligned with the glTF image list. Images referenced by URI, or
            /// whose buffer view points into an external buffer, stay null and are loaded later by
            /// URI. Returns null when there are no images or no embedded buffers at all.
            /// </summary>
            private Bytes[] GetImages(List<GLTF.Schema.Image> src, Bytes[] buffers)
            {
                if (src == null || src.Count < 1 || buffers == null)
                {
                    return null;
                }

                Bytes[] result = null;
                for (int i = 0; i < src.Count; i++)
                {
                    var image = src[i];
                    if (image.BufferView == null)
                        continue;
                    var bufferView = image.BufferView.Value;
                    if (bufferView == null)
                        continue;
                    var bufferId = bufferView.Buffer;
                    if (bufferView.Buffer == null)
                    {
                        throw new Exception("Buffer view " + image.BufferView.Id + " has no buffer");
                    }

                    var buffer = bufferId.Value;
                    // Images in external buffers are skipped because those bytes are not in the
                    // embedded buffers array yet.
                    if (!string.IsNullOrEmpty(buffer.Uri) && !URIHelper.IsBase64Uri(buffer.Uri))
                        continue;
                    if (bufferView.Buffer.Id < 0 || bufferView.Buffer.Id >= buffers.Length)
                    {
                        throw new Exception("Invalid buffer Id " + bufferView.Buffer.Id);
                    }

                    Bytes bytes = buffers[bufferView.Buffer.Id];
                    var offset = bufferView.ByteOffset;
                    var length = bufferView.ByteLength;
                    long start = offset;
                    long count = length;
                    // Range check in 64-bit arithmetic so offset plus length cannot overflow; for
                    // example a view at offset 100 with length 50 in a 120-byte buffer ends at 150
                    // and throws.
                    if (bytes == null || bytes.data == null || start < 0 || count < 0 ||
                        start + count > bytes.data.LongLength)
                    {
                        throw new Exception("Buffer view " + image.BufferView.Id + " exceeds buffer " + bufferView.Buffer.Id);
                    }
                    // Each image gets its own copy, so the image data no longer depends on the
                    // whole buffer array being kept.
                    var resultbytes = new byte[length];
                    Array.Copy(bytes.data, offset, resultbytes, 0, length);
                    if (result == null)
                    {
                        result = new Bytes[src.Count];
                    }

                    result[i] = new Bytes
                    {
                        data = resultbytes
                    };
                }

                return result;
            }

            /// <summary>
            /// Copies the layer names from the root-level layers extension into layers; a missing
            /// extension or one of another type leaves layers untouched.
            /// </summary>
            public void ProcessLayers()
            {
                if (this.root.Extensions == null ||
                    !this.root.Extensions.TryGetValue("BRILATO_layers", out GLTF.Schema.IExtension ext))
                {
                    return;
                }
                GLTF.Schema.WILD_layers_rootExtension extension = ext as GLTF.Schema.WILD_layers_rootExtension;
                if (extension == null)
                {
                    return;
                }
                this.layers = extension.layers;
            }

            /// <summary>
            /// Expands a flat JSON array of count/id pairs into ranges of consecutive element
            /// indices mapped to ids. The start of each range is the running sum of the previous
            /// counts; for example [3, 7, 2, 9] gives the range 0 to 3 mapped to 7 and the range 3
            /// to 5 mapped to 9. The array is read two entries at a time, so it is expected to have
            /// an even length.
            /// </summary>
            public static SortedList<DisjointIntRange, int> ConvertMetadataIdMap(JArray countIdPairs)
            {
                int count = countIdPairs.Count;
                int startOffset = 0;
                // Capacity is the number of pairs, half the array length.
                var result = new SortedList<DisjointIntRange, int>(count / 2);

                for (int i = 0; i < count; i += 2)
                {
                    int elemCount = (int)countIdPairs[i];
                    int elemId = (int)countIdPairs[i + 1];
                    int endOffset = startOffset + elemCount;
                    result[new DisjointIntRange(startOffset, endOffset)] = elemId;
                    startOffset = endOffset;
                }

                return result;
            }

            public void ProcessMetadataIdMaps()
            {
            }

            /// <summary>
            /// Runs on the download thread: opens the downloaded file, parses the JSON header, then
            /// reads embedded buffers and images from the same stream. The order matters because
            /// GetImages slices the arrays returned by GetBuffers. The file is opened with
            /// FileShare.None, so no other reader can hold it during parsing.
            /// </summary>
            public void ParseGltf(string filename)
            {
                using (var stream = System.IO.File.Open(filename,
                    System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None))
                {
                    this.root = GLTF.GLTFParser.ParseJson(stream);
                    this.buffers = this.GetBuffers(stream, this.root.Buffers);
                    this.images = this.GetImages(this.root.Images, this.buffers);
                }
            }
        }

        /// <summary>
        /// First stage of a load: downloads the file named by the status on the download thread,
        /// then parses it with the coordinator. Success and failure both end as a ParserWorkOutput,
        /// so the next stage always runs and decides what to do.
        /// </summary>
        private class ParserWork : DownloadFile
        {
            private readonly GameObjectStatus status;
            private readonly GltfCoordinator coord;

            public ParserWork(Api api, GameObjectStatus status, GltfCoordinator coord, Worker.IPriority priority) :
                base(api, status.wref,
                    null, priority, Thread.Download)
            {
                this.status = status;
                this.coord = coord;
            }


            /// <summary>
            /// Any exception while parsing is tagged with the file name and passed on as the
            /// output's error instead of escaping the work item; the output then marks the status
            /// as failed.
            /// </summary>
            protected override void OnDownloadOk(string filename)
            {
                try
                {
                    this.coord.ParseGltf(filename);
                    this.AddOutput(new ParserWorkOutput(this.status, this.coord, this.coord.root, null, this.coord.buffers, this.coord.images));
                }
                catch (Exception e)
                {
                    e = e.WithFilename(filename);
                    this.AddOutput(new ParserWorkOutput(this.status, this.coord, null, e, null, null));
                }
            }

            /// <summary>
            /// Logs the download failure and then defers to the base handling, which owns reporting
            /// the error.
            /// </summary>
            protected override void OnDownloadError(Exception ex)
            {
                Debug.LogError("Download Error!!! " + ex.Message);
                base.OnDownloadError(ex);
            }
        }

        /// <summary>
        /// Second stage, run as a worker output: turns the parse result into materials and buffer
        /// subscriptions and launches SceneWork once every needed buffer is available. Buffers are
        /// kept in a dictionary keyed the same way SceneWork.ConstructBuffer looks them up: the
        /// relative URI for external files and "-" plus the buffer index for embedded ones.
        /// </summary>
        private class ParserWorkOutput : Worker.Output
        {
            private readonly GLTF.Schema.GLTFRoot root;
            private readonly GameObjectStatus status;
            private readonly GltfCoordinator coord;
            private readonly Exception error;
            private readonly Dictionary<string, ByteStatus> buffers = new Dictionary<string, ByteStatus>();
            private readonly Bytes[] memoryimages = null;
            private readonly bool localBuffers;


            /// <summary>
            /// Total buffers that must be present before the scene can be built: the external
            /// buffer count plus the embedded buffers already in the dictionary.
            /// </summary>
            private int needBufferCount;
            /// <summary>
            /// Guards RunSceneWork so the scene is started at most once, even if several byte
            /// callbacks see the dictionary full.
            /// </summary>
            private bool started;
            private Dictionary<string, ImportTextureMetadata> textureMetadataRegistry;

            public ParserWorkOutput(GameObjectStatus status, GltfCoordinator coord, GLTF.Schema.GLTFRoot root,
                Exception error, Bytes[] inbuffers, Bytes[] inimages)
            {
                this.status = status;
                this.coord = coord;
                this.root = root;
                this.error = error;

                // Embedded buffers are wrapped in ByteStatus objects so they sit in the same
                // dictionary as downloaded buffers and SceneWork can treat both alike.
                if (inbuffers != null && inbuffers.Length > 0)
                {
                    for (int i = 0; i < inbuffers.Length; i++)
                    {
                        Bytes bytes = inbuffers[i];
                        if (bytes == null)
                        {
                            continue;
                        }

                        ByteStatus byteStatus = new ByteStatus(null, true) {data = bytes.data};

                        this.buffers["-" + i] = byteStatus;
                    }
                }

                this.memoryimages = inimages;

                this.localBuffers = inbuffers != null && inbuffers.Length > 0;
            }

            /// <summary>
            /// Handles the three parse outcomes in order: with no status an error can only be
            /// reported to the API; with an error the status is marked failed; with no root there
            /// is nothing to build. Otherwise it builds all materials, subscribes to external
            /// buffers and starts the scene once the buffer count is met.
            /// </summary>
            public override void Run(Api api)
            {
                if (this.status == null)
                {
                    if (this.error != null)
                    {
                        api.Report(new Port.Report(this.error, Port.Report.Level.Error));
                    }

                    return;
                }

                if (this.error != null)
                {
                    this.status.SetError(this.error);
                    return;
                }

                if (this.root == null)
                {
                    return;
                }

                ImportTextureMetadataRegistry importTextureMetadataRegistry = null;

                // In annotated mode a texture metadata registry is created and each instance gets
                // a GltfMetadata component copying the file's asset header; the same registry is
                // handed to the material builder so texture loads can update it.
                if (status.annotated)
                {
                    importTextureMetadataRegistry = new ImportTextureMetadataRegistry();

                    status.GetData().OnInstance += (unityObj) =>
                    {
                        var gltfMetadata = unityObj.AddComponent<GltfMetadata>();
                        gltfMetadata.Copyright = root.Asset.Copyright;
                        gltfMetadata.Generator = root.Asset.Generator;
                        gltfMetadata.Version = root.Asset.Version;
                        gltfMetadata.MinVersion = root.Asset.MinVersion;
                        gltfMetadata.extras = root.Asset.Extras;
                        gltfMetadata.importTextureMetadataRegistry = importTextureMetadataRegistry;
                    };
                }

                // Without a file registry neither textures nor external buffers can be fetched, so
                // the load stops here without building anything.
                if (!(api.GetExtension("Wild.Assets.FileRegistry") is FileRegistry reg))
                {
                    return;
                }
                // Adds one progress segment per root node of the default scene, matching the one
                // GameObjectOutput SceneWork pushes for each root.
                var scene = this.root.GetDefaultScene();
                if (scene != null)
                {
                    for (int i = 0; i < scene.Nodes.Count; i++)
                    {
                        this.status.progress.AddSegment(1);
                    }
                }

                // The root limits extension can raise the texture size ceiling used by the
                // material builder.
                var materialLimits = GetGltfExtension<Limits>(root, "BRILATO_limits");

                // All materials are built synchronously before any mesh exists, so SceneWork can
                // read the material registry and variant registry through the coordinator.
                var minc = new MaterialIncremental(api, this.status, root, reg, this.memoryimages, materialLimits, importTextureMetadataRegistry);

                minc.ConstructAllMaterials();

                this.status.mockRegistry = minc.materialRegistry;

                this.coord.minc = minc;

                if (minc.warnTextureTransformRotation)
                {
                    this.coord.LogMessage("KHR_texture_transform rotation is currently unsupported");
                }
                if (minc.warnTextureTransformTexCoord)
                {
                    this.coord.LogMessage("KHR_texture_transform texCoord is currently unsupported");
                }

                // Two passes over the buffer list: the first counts external buffers so the
                // coordinator can size its handle array, the second subscribes to each one. Null
                // buffers, empty URIs (GLB chunks) and base64 URIs are skipped in both passes,
                // keeping the count and the subscriptions equal.
                if( root.Buffers != null)
                {
                    foreach( var buf in root.Buffers) {
                        if (buf == null || String.IsNullOrEmpty(buf.Uri) || buf.Uri.IsBase64Uri()) {
                            continue;
                        }
                        needBufferCount++;
                    }
                    coord.SetBufferCount( needBufferCount);
                    // For example one GLB chunk plus two external files gives SetBufferCount(2)
                    // and needBufferCount 3; the scene waits until both files have arrived.
                    needBufferCount += this.buffers.Count;

                    foreach (var buf in root.Buffers)
                    {
                        if( buf == null || String.IsNullOrEmpty(buf.Uri) || buf.Uri.IsBase64Uri())
                        {
                            continue;
                        }

                        // The listener is registered under the absolute URI, but OnBytes stores
                        // the result under the relative URI because that is the key
                        // ConstructBuffer later derives from the glTF buffer.
                        var absolute = this.status.Absolute(buf.Uri);
                        var lid = reg.AddByteListener(absolute, (status) => OnBytes(api,buf.Uri, status));
                        coord.AddBufferRef( lid);
                    }
                }

                // When every buffer is embedded the dictionary is already full, so the scene
                // starts immediately without waiting for callbacks.
                if (this.buffers.Count >= this.needBufferCount)
                {
                    this.RunSceneWork(api);
                }
            }

            /// <summary>
            /// Byte callback for one external buffer. Unfinished progress reports are ignored; a
            /// finished buffer is stored, and once the dictionary holds at least the needed number
            /// and every entry reports finished, the scene is started.
            /// </summary>
            private void OnBytes(Api api, string uri, ByteStatus cb)
            {
                if (!cb.finished)
                {
                    return;
                }

                this.buffers[uri] = cb;

                if (this.buffers.Count >= this.needBufferCount)
                {
                    foreach (var kv in this.buffers)
                    {
                        if (!kv.Value.finished)
                        {
                            return;
                        }
                    }

                    this.RunSceneWork(api);
                }
            }

            /// <summary>
            /// Starts the scene stage once; later calls return because started is already set.
            /// </summary>
            private void RunSceneWork(Api api)
            {
                if (this.started)
                {
                    return;
                }

                this.started = true;
                api.RunWork(new SceneWork(api, this.status, this.coord, this.root, this.buffers, Constants.gltfPriority));
            }
        }

        /// <summary>
        /// Third stage: builds per-primitive attribute accessors from the buffers, then Unity-style
        /// meshes and the node hierarchy of one scene, pushing each root node as an output.
        /// Everything it creates is cached by glTF index in _assetCache so shared buffers, meshes
        /// and nodes are built only once.
        /// </summary>
        private class SceneWork : Worker.Input
        {
            private readonly GameObjectStatus status;
            private readonly GltfCoordinator coord;
            private readonly GLTF.Schema.GLTFRoot _gltfRoot;
            /// <summary>
            /// Created by ConstructScene only when the root extras declare hasDocs; when set,
            /// ConstructMesh registers element ids with it.
            /// </summary>
            private AssetSharedRuntimeData assetSharedData;

            private readonly Dictionary<string, ByteStatus> loadedBuffers;

            private GltfCache _assetCache;

            protected MaterialCacheData _defaultLoadedMaterial;

            public SceneWork(Api api, GameObjectStatus status, GltfCoordinator coord, GLTF.Schema.GLTFRoot root, Dictionary<string, ByteStatus> loadedBuffers,
                Worker.IPriority priority) :
                base(new ConstructArgs(null, priority))
            {
                this.status = status;
                this.coord = coord;
                this._gltfRoot = root;
                this.loadedBuffers = loadedBuffers;
            }

            /// <summary>
            /// Fixed order: the cache must exist before attributes are built, and attributes before
            /// meshes. Any exception ends the work with a finished output carrying the error, so
            /// the consumer always receives exactly one finished output per load.
            /// </summary>
            public override Worker.Running Run(RunArgs args)
            {
                try
                {
                    this.InitializeAssetCache();
                    this.ConstructAttributesForMeshes();
                    this._LoadScene(args);
                    args.output.PushSafe(new GameObjectFinishedOutput(status, coord, null));
                    return Worker.Running.Finished;
                }
                catch (Exception e)
                {
                    args.output.PushSafe(new GameObjectFinishedOutput(status, coord, e));
                    return Worker.Running.Finished;
                }
            }

            /// <summary>
            /// A negative scene index selects the file's default scene.
            /// </summary>
            private void _LoadScene(RunArgs args, int sceneIndex = -1)
            {
                var scene = this.GetScene(sceneIndex);

                // Caches any buffer not already loaded by attribute construction, such as buffers
                // used only by images or other data.
                if (_gltfRoot.Buffers != null)
                {
                    for (int i = 0; i < _gltfRoot.Buffers.Count; i++)
                    {
                        if (_assetCache.BufferCache[i] == null)
                        {
                            this.ConstructBuffer(_gltfRoot.Buffers[i], i);
                        }
                    }
                }

                // Layers must be read before ConstructScene, which captures coord.layers when it
                // attaches the AssetMetadata handler.
                this.coord.ProcessMetadataIdMaps();
                this.coord.ProcessLayers();

                this.ConstructScene(args, scene);

                // The warning flags are set while meshes are built, so they can only be reported
                // after the scene is constructed.
                if (warnTopology)
                {
                    this.coord.LogMessage("Non triangular geometry was ignored");
                }
                if (warnMissingNormals)
                {
                    this.coord.LogMessage("Normals were auto-generated for meshes without normal data");
                }
            }

            private readonly Dictionary<int, UnityMesh> meshMaterials = new Dictionary<int, UnityMesh>();

            private readonly GLTF.Schema.Material DefaultMaterial = new GLTF.Schema.Material();

            /// <summary>
            /// Reads document-level extras, sets up shared metadata runtime data when the file has
            /// documents, and attaches an AssetMetadata component to the top object's instances.
            /// Then builds every root node recursively and pushes one GameObjectOutput per root.
            /// </summary>
            private void ConstructScene(RunArgs args, GLTF.Schema.Scene scene)
            {
                var go = status.GetData();
                var layers = coord.layers;

                AssetSharedRuntimeData sharedRuntimeData = null;
                Trail? metadataTrail = null;

                bool hasDocs = false;
                // A missing hasDocs key leaves hasDocs false; the value is cast straight to bool,
                // so a non-boolean value throws and fails the load.
                if (this._gltfRoot.Extras != null)
                {
                    JToken token = ((JObject) this._gltfRoot.Extras)["hasDocs"];
                    if (token != null)
                    {
                        hasDocs = (bool)token;
                    }
                }

                string importGUID = null;
                string sourceFilename = null;
                if (this._gltfRoot.Asset.Extras != null)
                {
                    importGUID = (string)((JObject)this._gltfRoot.Asset.Extras)["importGUID"];
                    sourceFilename = (string)((JObject)this._gltfRoot.Asset.Extras)["importFilename"];
                }

                // Shared runtime data is created before any node so ConstructMesh sees
                // assetSharedData and registers element ids while meshes are being built.
                if (hasDocs)
                {
                    sharedRuntimeData = new AssetSharedRuntimeData(coord.minc.materialRegistry.variantRegistry);
                    sharedRuntimeData.AllocMetadata(0);
                    assetSharedData = sharedRuntimeData;
                    metadataTrail = new Trail(status.wref);
                }

                // The handler captures local copies, so every instance of the asset gets the same
                // layer names, runtime data and import identifiers.
                go.OnInstance += (obj) =>
                {
                    var assetData = obj.AddComponent<AssetMetadata>();
                    assetData.layerNames = layers;
                    assetData.runtimeData = sharedRuntimeData;
                    assetData.metadataTrail = metadataTrail;
                    assetData.importFilename = sourceFilename;
                    assetData.importGUID = importGUID;
                };

                for (int i = 0; i < scene.Nodes.Count; ++i)
                {
                    GLTF.Schema.NodeId nodeId = scene.Nodes[i];
                    this.ConstructNode(nodeId.Value, nodeId.Id);
                    var nodeObj = this._assetCache.NodeCache[nodeId.Id];
                    args.output.PushSafe(new GameObjectOutput(status, this.coord, nodeObj));
                }
            }

            private bool warnMissingNormals;
            private bool warnTopology;

            /// <summary>
            /// Builds the game object for one node and, recursively, its children, caching the
            /// result by node index. The cache check returns early when the node was already built,
            /// so a node reached twice is created only once. Transform, export flag, content
            /// extras, layer extension and mesh are applied before the children are attached.
            /// </summary>
            private void ConstructNode(GLTF.Schema.Node node, int nodeIndex)
            {
                if (this._assetCache.NodeCache[nodeIndex] != null)
                    return;

                // Unnamed nodes get a name from their index, for example node 12 becomes
                // GLTFNode12.
                var go = new UnityGameObject(string.IsNullOrEmpty(node.Name) ? ("GLTFNode" + nodeIndex) : node.Name);

                node.GetUnityTRSProperties(out Vector3 localPosition, out Quaternion localRotation, out Vector3 localScale);
                go.transform.localPosition = localPosition;
                go.transform.localRotation = localRotation;
                go.transform.localScale = localScale;

                // The export flag in node extras is honoured only in annotated mode; otherwise
                // every node counts as importable.
                bool importAsset = true;
                if (status.annotated)
                {
                    JToken exportJson = node.Extras?["export"];
                    if (exportJson != null)
                    {
                        importAsset = (bool)exportJson;
                    }
                }

                // A non-empty content string adds a ContentData component to each instance; if the
                // node also has a camera, its index and converted settings are attached too.
                JToken contentExtras = node.Extras?["content"];
                if (contentExtras != null && !String.IsNullOrEmpty(contentExtras.Value<string>()))
                {
                    go.OnInstance += (nodeObj) =>
                    {
                        var content = nodeObj.AddComponent<ContentData>();
                        content.contentName = contentExtras.Value<string>();
                        if (node.Camera != null)
                        {
                            content.index = node.Camera.Id;
                            content.cameraData = NewCamera(node.Camera.Value);
                        }
                    };
                }

                // The node-level layers extension adds a NodeData component with the layer index;
                // a missing extension or one of another type adds nothing.
                if (node.Extensions != null &&
                    node.Extensions.TryGetValue("BRILATO_layers", out GLTF.Schema.IExtension ext))
                {
                    GLTF.Schema.WILD_layers_nodeExtension extension = ext as GLTF.Schema.WILD_layers_nodeExtension;
                    if (extension != null)
                    {
                        int layerIndex = extension.layer;
                        go.OnInstance += (nodeObj) => { nodeObj.AddComponent<NodeData>().layerIndex = layerIndex; };
                    }
                }

                if (node.Mesh != null)
                {
                    this.ConstructMesh(node.Mesh.Value, go, node.Mesh.Id, node.Skin != null ? node.Skin.Value : null, importAsset, node.Extras);
                }
                else if (!importAsset && status.annotated)
                {
                    // Create a pseudo mesh instance to flag nested meshes to exclude from export.
                    var meshId = (uint)_gltfRoot.Meshes.Count + dummyMeshCount;
                    // Pseudo mesh ids start right after the real mesh indices so they never
                    // collide with them; with four meshes the first pseudo id is 4 and the next 5.
                    dummyMeshCount++;

                    go.OnInstance += obj =>
                    {
                        var instanceComponent = obj.AddComponent<MeshInstance>();
                        instanceComponent.instanceId = meshId;
                        instanceComponent.importAsset = false;
                    };
                }

                // Children are parented with worldPositionStays false, so the local transform read
                // from the glTF node is kept relative to the new parent.
                if (node.Children != null)
                {
                    foreach (GLTF.Schema.NodeId childId in node.Children)
                    {
                        this.ConstructNode(childId.Value, childId.Id);
                        var childObj = this._assetCache.NodeCache[childId.Id];
                        childObj.transform.SetParent(go.transform, false);
                    }
                }

                // The node is cached only after its children are attached, so the cached object is
                // complete.
                this._assetCache.NodeCache[nodeIndex] = go;
            }

            /// <summary>
            /// Converts only perspective cameras; other types or a missing perspective block return
            /// null. The vertical field of view is stored in radians in glTF and converted to
            /// degrees, so 0.785 becomes about 45.
            /// </summary>
            static Wild.Loading.CameraData NewCamera(GLTF.Schema.Camera src)
            {
                if (src == null || src.Type != GLTF.Schema.CameraType.perspective || src.Perspective == null)
                {
                    return null;
                }

                var p = src.Perspective;

                double fov = p.YFov * Mathf.Rad2Deg;
                PerspectiveCameraData pers = new PerspectiveCameraData
                {
                    aspect = p.AspectRatio,
                    fov = fov,
                    zfar = p.ZFar,
                    znear = p.ZNear
                };
                return new CameraData
                { perspective = pers };
            }

            private uint dummyMeshCount = 0;

            /// <summary>
            /// Builds each primitive of a mesh and places it on a game object: the first primitive
            /// that yields a mesh goes on the node itself and each later one on a new child named
            /// after the node with ".prim" and the next index. For a three-primitive mesh on
            /// "Chair" this gives Chair, Chair.prim1 and Chair.prim2. Element ids from the node
            /// extras are attached per primitive, and registered with the shared runtime data when
            /// the asset has documents.
            /// </summary>
            private void ConstructMesh(GLTF.Schema.Mesh mesh, UnityGameObject parent, int meshId, GLTF.Schema.Skin skin, bool importAsset = true, JToken nodeExtras = null)
            {
                if (this._assetCache.MeshCache[meshId] == null)
                {
                    this._assetCache.MeshCache[meshId] = new GltfCache.Mesh[mesh.Primitives.Count];
                }

                // In annotated mode each instance records the real mesh index and whether it
                // should be exported.
                if (status.annotated)
                {
                    parent.OnInstance += (obj) =>
                    {
                        var instanceComponent = obj.AddComponent<MeshInstance>();
                        instanceComponent.instanceId = (uint) meshId;
                        instanceComponent.importAsset = importAsset;
                    };
                }

                JArray primitiveElementMaps = null;
                int? legacyElementId = null;
                // Per-primitive elementIdMaps take precedence; the single elementId is read only
                // when the maps are absent.
                if (nodeExtras != null)
                {
                    primitiveElementMaps = (JArray)nodeExtras["elementIdMaps"];
                    if (primitiveElementMaps == null)
                    {
                        legacyElementId = (int?) nodeExtras["elementId"];
                    }
                }

                bool hasElementData = primitiveElementMaps != null || legacyElementId != null;
                bool registerElementIds = assetSharedData != null;
                
                UnityGameObject currentObj = parent;

                for (int i = 0; i < mesh.Primitives.Count; ++i)
                {
                    GLTF.Schema.MeshPrimitive primitive = mesh.Primitives[i];
                    int materialIndex = primitive.Material == null ? -1 : primitive.Material.Id;
                    this.ConstructMeshPrimitive(primitive, meshId, i, materialIndex);

                    // LoadedMesh stays null for non-triangle primitives, in which case no object
                    // is assigned and currentObj is reused by the next primitive.
                    UnityMesh unityMesh = this._assetCache.MeshCache[meshId][i].LoadedMesh;
                    if (unityMesh != null)
                    {
                        currentObj.mockMesh = unityMesh;

                        if (hasElementData)
                        {
                            // Without a legacy id the single id defaults to -1, and with
                            // per-primitive maps the map for index i is expanded into ranges.
                            int elementIdVal = legacyElementId ?? -1;
                            SortedList<DisjointIntRange, int> elementIdMap = primitiveElementMaps != null ? 
                                GltfCoordinator.ConvertMetadataIdMap((JArray)primitiveElementMaps[i]) : null;

                            MeshSharedRuntimeData sharedRuntimeData = null;
                            if (registerElementIds)
                            {
                                if (elementIdMap != null)
                                {
                                    this.assetSharedData.RegisterMetadataIds(elementIdMap.Values);
                                }
                                else
                                {
                                    this.assetSharedData.RegisterMetadataId(elementIdVal);
                                }

                                sharedRuntimeData = new MeshSharedRuntimeData();
                            }


                            currentObj.OnInstance += (go) =>
                            {
                                var data = go.AddComponent<MeshSubdata>();
                                data.metadataIds = elementIdMap;
                                data.metadataId = elementIdVal;
                                data.runtimeData = sharedRuntimeData;
                            };
                        }

                        // A new child is created only when another primitive follows, so no empty
                        // trailing object is left behind.
                        if (i + 1 < mesh.Primitives.Count)
                        {
                            currentObj = new UnityGameObject(parent.name + ".prim" + (i + 1));
                            currentObj.transform.SetParent(parent.transform, false);
                        }
                    }
                }
            }

            /// <summary>
            /// Creates a mesh primitive from <paramref name="primitive"/>
            /// </summary>
            /// <param name="primitive">A mesh primitive</param>
            /// <param name="meshID">The mesh index in the GLTF file</param>
            /// <param name="primitiveIndex">The primitive index in the GLTF mesh. It is passed as parameter because
            /// we cannot get the index from the mesh dictionary</param>
            private void ConstructMeshPrimitive(GLTF.Schema.MeshPrimitive primitive, int meshID, int primitiveIndex,
                int materialIndex)
            {
                // Ensures a cache slot exists, then builds the Unity mesh only if this primitive
                // has not been built yet, reusing attributes prepared by
                // ConstructAttributesForMeshes.
                if (this._assetCache.MeshCache[meshID][primitiveIndex] == null)
                {
                    this._assetCache.MeshCache[meshID][primitiveIndex] = new GltfCache.Mesh();
                }

                // load mesh data
                if (this._assetCache.MeshCache[meshID][primitiveIndex].LoadedMesh == null)
                {
                    var meshAttributes = this._assetCache.MeshCache[meshID][primitiveIndex].MeshAttributes;
                    MeshConstructionData meshConstruction =
                        new MeshConstructionData { Primitive = primitive, MeshAttributes = meshAttributes };
                    this.ConstructUnityMesh(meshConstruction, meshID, primitiveIndex);
                }
            }

            /// <summary>
            /// Builds a UnityMesh from the prepared accessors of a triangle primitive. Other draw
            /// modes set the topology warning and produce no mesh. Optional attributes become null
            /// when absent, missing indices are replaced by generated triangles, and vertex and
            /// triangle totals are added to the status.
            /// </summary>
            private void ConstructUnityMesh(MeshConstructionData meshConstructionData, int meshId, int primitiveIndex)
            {
                GLTF.Schema.MeshPrimitive primitive = meshConstructionData.Primitive;

                if (primitive.Mode != GLTF.Schema.DrawMode.Triangles)
                {
                    this.warnTopology = true;
                    return;
                }

                Dictionary<string, GLTF.AttributeAccessor> attributeAccessors = meshConstructionData.MeshAttributes;
                // The vertex count comes from the POSITION accessor, so a primitive is expected to
                // have positions; it also sizes generated triangles and bone weights.
                int vertClount = primitive.Attributes[GLTF.Schema.SemanticProperties.POSITION].Value.Count;
                // Indices switch to 32-bit once the vertex count exceeds 65535; for example 70000
                // vertices use UInt32 and 60000 use UInt16.
                UnityMesh mesh = new UnityMesh
                {
                    meshId = meshId,
                    indexFormat = vertClount > UInt16.MaxValue ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,

                    vertices = primitive.Attributes.ContainsKey(GLTF.Schema.SemanticProperties.POSITION)
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.POSITION].AccessorContent.AsVertices
                            .ToUnityVector3Raw()
                        : null,
                    normals = primitive.Attributes.ContainsKey(GLTF.Schema.SemanticProperties.NORMAL)
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.NORMAL].AccessorContent.AsNormals
                            .ToUnityVector3Raw()
                        : null,
                    uv = primitive.Attributes.ContainsKey(GLTF.Schema.SemanticProperties.TexCoord(0))
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.TexCoord(0)].AccessorContent.AsTexcoords
                            .ToUnityVector2Raw()
                        : null,
                    uv2 = primitive.Attributes.ContainsKey(GLTF.Schema.SemanticProperties.TexCoord(1))
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.TexCoord(1)].AccessorContent.AsTexcoords
                            .ToUnityVector2Raw()
                        : null,
                    uv3 = primitive.Attributes.ContainsKey(GLTF.Schema.SemanticProperties.TexCoord(2))
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.TexCoord(2)].AccessorContent.AsTexcoords
                            .ToUnityVector2Raw()
                        : null,
                    uv4 = primitive.Attributes.ContainsKey(GLTF.Schema.SemanticProperties.TexCoord(3))
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.TexCoord(3)].AccessorContent.AsTexcoords
                            .ToUnityVector2Raw()
                        : null,
                    colors = primitive.Attributes.ContainsKey(GLTF.Schema.SemanticProperties.Color(0))
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.Color(0)].AccessorContent.AsColors
                            .ToUnityColorRaw()
                        : null,
                    triangles = primitive.Indices != null
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.INDICES].AccessorContent.AsUInts
                            .ToIntArrayRaw()
                        : GLTF.Schema.MeshPrimitive.GenerateTriangles(vertClount),
                    tangents = primitive.Attributes.ContainsKey(GLTF.Schema.SemanticProperties.TANGENT)
                        ? attributeAccessors[GLTF.Schema.SemanticProperties.TANGENT].AccessorContent.AsTangents
                            .ToUnityVector4Raw()
                        : null,
                    boneWeights = attributeAccessors.ContainsKey(GLTF.Schema.SemanticProperties.Weight(0)) &&
                                  attributeAccessors.ContainsKey(GLTF.Schema.SemanticProperties.Joint(0))
                        ? this.CreateBoneWeightArray(
                            attributeAccessors[GLTF.Schema.SemanticProperties.Joint(0)].AccessorContent.AsVec4s
                                .ToUnityVector4Raw(),
                            attributeAccessors[GLTF.Schema.SemanticProperties.Weight(0)].AccessorContent.AsVec4s
                                .ToUnityVector4Raw(), vertClount)
                        : null,
                };

                if (primitive.Material != null)
                {
                    mesh.AddMaterial(primitive.Material.Id);
                }

                // Missing normals only set a warning flag here; _LoadScene reports it once after
                // the whole scene is built.
                if (mesh.normals == null)
                {
                    this.warnMissingNormals = true;
                }

                this.status.IncrementRawVertexCount(vertClount);
                // Triangle count is the index count of submesh 0 divided by three.
                this.status.IncrementRawTriangleCount((int) mesh.GetIndexCount(0) / 3);

                this._assetCache.MeshCache[meshId][primitiveIndex].LoadedMesh = mesh;
            }

            private bool NeedsSkinnedMeshRenderer(GLTF.Schema.MeshPrimitive primitive, GLTF.Schema.Skin skin)
            {
                return this.HasBones(skin) || this.HasBlendShapes(primitive);
            }

            private bool HasBones(GLTF.Schema.Skin skin)
            {
                return skin != null;
            }

            private bool HasBlendShapes(GLTF.Schema.MeshPrimitive primitive)
            {
                return primitive.Targets != null;
            }

            /// <summary>
            /// Pairs each vertex's four joint indices with its four weights after normalizing the
            /// weights. Joint values arrive as floats and are truncated to integer bone indices.
            /// </summary>
            private BoneWeight[] CreateBoneWeightArray(Vector4[] joints, Vector4[] weights, int vertCount)
            {
                NormalizeBoneWeightArray(weights);

                BoneWeight[] boneWeights = new BoneWeight[vertCount];

                for (int i = 0; i < vertCount; i++)
                {
                    boneWeights[i].boneIndex0 = (int)joints[i].x;
                    boneWeights[i].boneIndex1 = (int)joints[i].y;
                    boneWeights[i].boneIndex2 = (int)joints[i].z;
                    boneWeights[i].boneIndex3 = (int)joints[i].w;
                    boneWeights[i].weight0 = weights[i].x;
                    boneWeights[i].weight1 = weights[i].y;
                    boneWeights[i].weight2 = weights[i].z;
                    boneWeights[i].weight3 = weights[i].w;
                }

                return boneWeights;
            }

            /// <summary>
            /// Scales each vertex's weights in place so they sum to one; for example (2, 1, 1, 0)
            /// becomes (0.5, 0.25, 0.25, 0). A near-zero sum is left unchanged to avoid dividing by
            /// zero.
            /// </summary>
            private void NormalizeBoneWeightArray(Vector4[] weights)
            {
                for (int i = 0; i < weights.Length; i++)
                {
                    float sum = weights[i].x + weights[i].y + weights[i].z + weights[i].w;

                    if (!Mathf.Approximately(sum, 0))
                    {
                        weights[i] /= sum;
                    }
                }
            }

            /// <summary>
            /// An out-of-range index, including the default -1, falls back to the default scene; if
            /// that is also missing the load fails with an exception.
            /// </summary>
            private GLTF.Schema.Scene GetScene(int sceneIndex = -1)
            {
                GLTF.Schema.Scene scene;
                if (sceneIndex < 0 || sceneIndex >= this._gltfRoot.Scenes.Count)
                {
                    scene = this._gltfRoot.GetDefaultScene();
                }
                else
                {
                    scene = this._gltfRoot.Scenes[sceneIndex];
                }

                if (scene == null)
                {
                    throw new Exception("No default scene in gltf file.");
                }

                return scene;
            }

            /// <summary>
            /// Sizes the cache arrays by buffer, mesh and node counts, treating missing lists as
            /// empty.
            /// </summary>
            private void InitializeAssetCache()
            {
                this._assetCache = new GltfCache(
                    this._gltfRoot.Buffers != null ? this._gltfRoot.Buffers.Count : 0,
                    this._gltfRoot.Meshes != null ? this._gltfRoot.Meshes.Count : 0,
                    this._gltfRoot.Nodes != null ? this._gltfRoot.Nodes.Count : 0
                );
            }

            /// <summary>
            /// Prepares accessor dictionaries for every primitive of every mesh up front, replacing
            /// each primitive's cache entry with a fresh one.
            /// </summary>
            private void ConstructAttributesForMeshes()
            {
                if (this._gltfRoot.Meshes == null)
                    return;

                for (int i = 0; i < this._gltfRoot.Meshes.Count; ++i)
                {
                    GLTF.Schema.Mesh mesh = this._gltfRoot.Meshes[i];

                    if (this._assetCache.MeshCache[i] == null)
                    {
                        this._assetCache.MeshCache[i] = new GltfCache.Mesh[mesh.Primitives.Count];
                    }

                    for (int j = 0; j < mesh.Primitives.Count; ++j)
                    {
                        // Create new sub cache for primitive
                        this._assetCache.MeshCache[i][j] = new GltfCache.Mesh();

                        GLTF.Schema.MeshPrimitive primitive = mesh.Primitives[j];
                        this.ConstructMeshAttributes(primitive, i, j);
                    }
                }
            }

            /// <summary>
            /// Builds the accessor dictionary for one primitive: one accessor per attribute plus
            /// one for indices, each reading from the cached stream of the buffer it lives in.
            /// Buffers are loaded into the cache on first use. The dictionary is then decoded by
            /// BuildMeshAttributes and converted to Unity's coordinate system before it is stored.
            /// </summary>
            private void ConstructMeshAttributes(GLTF.Schema.MeshPrimitive primitive, int meshID, int primitiveIndex)
            {
                // Work is done only while the cached attribute dictionary is still empty, so
                // calling this twice for the same primitive does not rebuild it.
                if (this._assetCache.MeshCache[meshID][primitiveIndex].MeshAttributes.Count == 0)
                {
                    var attributeAccessors =
                        new Dictionary<string, GLTF.AttributeAccessor>(primitive.Attributes.Count + 1);
                    foreach (var attributePair in primitive.Attributes)
                    {
                        var bufferId = attributePair.Value.Value.BufferView.Value.Buffer;
                        GLTF.Schema.Buffer buffer = bufferId.Value;

                        int bufferIndex = bufferId.Id;
                        // The Buffer data has already been loaded at this point. Load the Buffer into the Cache as well.
                        if (this._assetCache.BufferCache[bufferIndex] == null)
                        {
                            this.ConstructBuffer(buffer, bufferIndex);
                        }

                        GLTF.AttributeAccessor attributeAccessor = new GLTF.AttributeAccessor
                        {
                            AccessorId = attributePair.Value,
                            Stream = this._assetCache.BufferCache[bufferIndex].Stream,
                            Offset = this._assetCache.BufferCache[bufferIndex].ChunkOffset
                        };

                        attributeAccessors[attributePair.Key] = attributeAccessor;
                    }

                    if (primitive.Indices != null)
                    {
                        int bufferId = primitive.Indices.Value.BufferView.Value.Buffer.Id;
                        if (this._assetCache.BufferCache[bufferId] == null)
                        {
                            this.ConstructBuffer(primitive.Indices.Value.BufferView.Value.Buffer.Value, bufferId);
                        }

                        GLTF.AttributeAccessor indexBuilder = new GLTF.AttributeAccessor
                        {
                            AccessorId = primitive.Indices,
                            Stream = this._assetCache.BufferCache[bufferId].Stream,
                            Offset = this._assetCache.BufferCache[bufferId].ChunkOffset
                        };

                        attributeAccessors[GLTF.Schema.SemanticProperties.INDICES] = indexBuilder;
                    }

                    // Decoding must happen before TransformAttributes, which rewrites the decoded
                    // contents in place.
                    GLTF.GLTFHelpers.BuildMeshAttributes(ref attributeAccessors);
                    this.TransformAttributes(attributeAccessors, primitive.Mode);
                    this._assetCache.MeshCache[meshID][primitiveIndex].MeshAttributes = attributeAccessors;
                }
            }

            /// <summary>
            /// Wraps one loaded buffer in a read-only MemoryStream over the existing byte array,
            /// without copying. The lookup key mirrors ParserWorkOutput: embedded and GLB buffers
            /// use "-" plus the index, external buffers their relative URI. A missing entry is only
            /// logged and leaves the cache slot empty.
            /// </summary>
            private void ConstructBuffer(GLTF.Schema.Buffer buffer, int bufferIndex)
            {
                string uri = buffer.Uri;
                if (string.IsNullOrEmpty(uri) || URIHelper.IsBase64Uri(uri))
                {
                    uri = "-" + bufferIndex;
                }

                if (loadedBuffers.TryGetValue(uri, out ByteStatus byteStatus))
                {
                    this._assetCache.BufferCache[bufferIndex] = new BufferCacheData
                    {
                        Stream = new System.IO.MemoryStream(byteStatus.data, 0, byteStatus.data.Length, false, true)
                    };
                }
                else
                {
                    Debug.Log("GltfLoader.ConstructBuffer() missing buffer " + uri);
                }
            }

            /// <summary>
            /// Converts the coordinate system of relevant attributes and triangle indices
            /// </summary>
            /// <param name="attributeAccessors">Dictionary of attribute accessors</param>
            private void TransformAttributes(Dictionary<string, GLTF.AttributeAccessor> attributeAccessors, GLTF.Schema.DrawMode primitiveMode)
            {
                // Converts decoded data from glTF's right-handed space: positions and normals are
                // rescaled, triangle winding is flipped to keep faces outward, V is flipped for up
                // to four UV sets and tangents get their own conversion scale.
                if (attributeAccessors.TryGetValue(GLTF.Schema.SemanticProperties.POSITION,
                    out GLTF.AttributeAccessor positionAccessor))
                {
                    SchemaExtensions.ConvertVector3CoordinateSpace(ref positionAccessor, SchemaExtensions.CoordinateSpaceConversionScale);
                }

                if (attributeAccessors.TryGetValue(GLTF.Schema.SemanticProperties.INDICES,
                    out GLTF.AttributeAccessor indicesAccessor) && primitiveMode == GLTF.Schema.DrawMode.Triangles)
                {
                    SchemaExtensions.FlipFaces(ref indicesAccessor);
                }

                if (attributeAccessors.TryGetValue(GLTF.Schema.SemanticProperties.NORMAL,
                    out GLTF.AttributeAccessor normalAccessor))
                {
                    SchemaExtensions.ConvertVector3CoordinateSpace(ref normalAccessor, SchemaExtensions.CoordinateSpaceConversionScale);
                }

                for (int i = 0; i < 4; i++)
                {
                    if (attributeAccessors.TryGetValue(GLTF.Schema.SemanticProperties.TexCoord(i), out var texCoordAccessor))
                    {
                        SchemaExtensions.FlipTexCoordArrayV(ref texCoordAccessor);
                    }
                }

                if (attributeAccessors.TryGetValue(GLTF.Schema.SemanticProperties.TANGENT,
                    out GLTF.AttributeAccessor tangentAccessor))
                {
                    SchemaExtensions.ConvertVector4CoordinateSpace(ref tangentAccessor, SchemaExtensions.TangentSpaceConversionScale);
                }
            }


        }

        /// <summary>
        /// Holds one Unity material per glTF material index together with the shader slots that
        /// wait for textures, and hands out vertex-color copies on demand. As textures finish
        /// loading, OnTexture writes them into every registered variant of every material whose
        /// slot uses that texture key. Both indexers always throw; materials are only reached
        /// through GetMaterial.
        /// </summary>
        public class GLTFMaterialRegistry : IGameObjectMockRegistry
        {
            public Material this[Mock.Unity.Material mockMaterial] => throw new NotSupportedException();

            public Mesh this[UnityMesh mockMesh] => throw new NotSupportedException();

            private static readonly GLTF.Schema.Material defaultMaterialRef = new GLTF.Schema.Material();

            /// <summary>
            /// One glTF material: the base material, its variant list, an optional vertex-color
            /// copy with its own variants, and the list of (shader property, texture key) slots
            /// shared by both.
            /// </summary>
            private class Record
            {
                public readonly Material material;
                private readonly List<(string, string)> slots;
                private readonly IReadOnlyList<Material> variantList;
                private IReadOnlyList<Material> vertexColorVariantList;

                public Material vertexColorMaterial { get; private set; }

                public Record(Material material, List<(string, string)> slots, IReadOnlyList<Material> variantList)
                {
                    this.material = material;
                    this.slots = slots;
                    this.variantList = variantList;
                }

                /// <summary>
                /// Sets the texture on each variant for every slot whose key matches; a material
                /// using one texture in two slots gets it in both.
                /// </summary>
                private void SetVariantTextures(IReadOnlyList<Material> materialVariants, string wref, Texture2D texture)
                {
                    int vn = materialVariants.Count;
                    int sn = this.slots.Count;
                    for (int vi = 0; vi < vn; ++vi)
                    {
                        Material vmat = materialVariants[vi];
                        for (int si = 0; si < sn; ++si)
                        {
                            var slot = this.slots[si];
                            if (slot.Item2 == wref)
                            {
                                vmat.SetTexture(slot.Item1, texture);
                            }
                        }
                    }
                }

                public void OnTexture(string wref, Texture2D texture)
                {
                    if (this.variantList != null)
                    {
                        SetVariantTextures(this.variantList, wref, texture);
                    }
                    if (this.vertexColorVariantList != null)
                    {
                        SetVariantTextures(this.vertexColorVariantList, wref, texture);
                    }
                }

                /// <summary>
                /// Only one vertex-color copy is allowed per record; a second registration is
                /// logged and ignored.
                /// </summary>
                public void RegisterVertexColorMaterial(Material material, IReadOnlyList<Material> variantList)
                {
                    if (this.vertexColorMaterial)
                    {
                        Debug.LogError("VertexColor Material already registered", this.material);
                        return;
                    }

                    this.vertexColorMaterial = material;
                    this.vertexColorVariantList = variantList;
                }

                /// <summary>
                /// Destroys the vertex-color copy first and clears its variants, then the base
                /// material.
                /// </summary>
                public void Dispose()
                {
                    if (this.vertexColorMaterial)
                    {
                        Material.Destroy(this.vertexColorMaterial);
                        this.vertexColorMaterial = null;
                        this.vertexColorVariantList = null;
                    }
                    if (this.material)
                    {
                        Material.Destroy(this.material);
                    }
                }
            }

            private readonly Dictionary<int, Record> materials = new Dictionary<int, Record>();
            public readonly MaterialVariantRegistry variantRegistry = new MaterialVariantRegistry();


            /// <summary>
            /// Always reports complete because materials are built synchronously before the scene.
            /// </summary>
            public bool Complete => true;

            public void Dispose()
            {
                foreach (var kv in this.materials)
                {
                    kv.Value.Dispose();
                }
            }

            /// <summary>
            /// Copies the source material, adds ".vc" to its name and enables the vertex-color
            /// keyword, so the copy shares every setting except vertex color.
            /// </summary>
            private Material CreateVertexColorMaterial(Material source)
            {
                Material result = new Material(source);
                result.name = source.name + ".vc";
                result.EnableKeyword("_VERTEX_COLOR_ON");
                return result;
            }

            /// <summary>
            /// For a known index returns either the base material or its vertex-color copy,
            /// creating and registering the copy on first request so later calls reuse it.
            /// </summary>
            private bool TryGetMaterial(int gltfId, bool enableVertexColors, out Material material)
            {
                if (this.materials.TryGetValue(gltfId, out Record record))
                {
                    if (enableVertexColors)
                    {
                        if (record.vertexColorMaterial)
                        {
                            material = record.vertexColorMaterial;
                        }
                        else
                        {
                            var vertexColorMaterial = this.CreateVertexColorMaterial(record.material);
                            record.RegisterVertexColorMaterial(vertexColorMaterial, this.variantRegistry.Register(vertexColorMaterial));
                            material = vertexColorMaterial;
                        }

                        return true;
                    }
                    else
                    {
                        material = record.material;
                        return true;
                    }
                }

                material = null;
                return false;
            }

            /// <summary>
            /// Unknown indices return null, except -1, the index used for primitives without a
            /// material: the first request creates and registers a default metal-rough material,
            /// and later requests find it through TryGetMaterial.
            /// </summary>
            public Material GetMaterial(int gltfId, bool enableVertexColors)
            {
                if (this.TryGetMaterial(gltfId, enableVertexColors, out Material material))
                {
                    return material;
                }

                if (gltfId == -1)
                {
                    Material loaded = new MetalRoughMap(1000).Material;
                    loaded.name = defaultMaterialRef.Name;
                    this.Register(-1, loaded, null);

                    if (this.TryGetMaterial(-1, enableVertexColors, out material))
                    {
                        return material;
                    }
                }

                return null;
            }

            public IEnumerable<Material> GetMaterials()
            {
                return this.variantRegistry.GetEnumerator();
            }

            /// <summary>
            /// Registering the same index again replaces the previous record without destroying its
            /// materials.
            /// </summary>
            public void Register(int index, Material material, List<(string, string)> slots)
            {
                this.materials[index] = new Record(material, slots, this.variantRegistry?.Register(material));
            }

            // Called for each texture that gets loaded.
            public void OnTexture(string textureKey, Texture2D texture)
            {
                foreach (var kv in this.materials)
                {
                    kv.Value.OnTexture(textureKey, texture);
                }
            }
        }

        /// <summary>
        /// Builds every material of a glTF file and connects each texture reference to the file
        /// registry so textures are filled in as they load. It also computes an average color used
        /// as the status's level-of-detail color, and records texture-transform features it cannot
        /// honour so the caller can log warnings.
        /// </summary>
        private class MaterialIncremental : FileRegistry.IIncremental
        {
            private readonly Port.Api port;
            private readonly GameObjectStatus status;
            private readonly GLTF.Schema.GLTFRoot _gltfRoot;
            private readonly FileRegistry reg;
            private readonly Bytes[] memoryimages;

            /// <summary>
            /// Cleared by GltfCoordinator.Finished once the load is complete.
            /// </summary>
            internal bool more = true;

            /// <summary>
            /// Running sum of per-material colors and the number of materials summed;
            /// ConstructAllMaterials divides one by the other.
            /// </summary>
            private Color avgColor;
            private float avgColorWeight;

            protected Material _defaultLoadedMaterial;

            /// <summary>
            /// Set from extensionsUsed; a material extension is honoured only when the root also
            /// declares it.
            /// </summary>
            private bool specGlossExtensionPresent = false;
            private bool unlitExtensionPresent = false;
            private bool extTextureTransformPresent = false;
            private bool khrTextureTransformPresent = false;

            public readonly GLTFMaterialRegistry materialRegistry = new GLTFMaterialRegistry();
            private readonly GLTF.Schema.Material DefaultMaterial = new GLTF.Schema.Material();
            private readonly string materialChangedTopic;
            private readonly ImportTextureMetadataRegistry importTextureMetadataRegistry;

            /// <summary>
            /// Shader property names used as slot names; the spec-gloss diffuse slot deliberately
            /// uses the same property as the base color slot.
            /// </summary>
            private const string base_slot = "_MainTex";

            // material deltas
            private const string metallic_roughness_slot = "_MetallicGlossMap";
            private const string spec_diffuse_slot = "_MainTex";
            private const string spec_gloss_slot = "_SpecGlossMap";
            private const string normal_slot = "_BumpMap";
            private const string occulusion_slot = "_OcclusionMap";
            private const string emissive_slot = "_EmissionMap";

            public bool warnTextureTransformRotation { get; private set; }
            public bool warnTextureTransformTexCoord { get; private set; }

            /// <summary>
            /// Largest texture dimension requested from the registry; the root limits extension
            /// raises it when its texture size is "hi".
            /// </summary>
            private readonly int maxTextureSize;
            public int MaximumLod = 300;

            public string CustomShaderName { get; set; } = null;

            public MaterialIncremental(Api api, GameObjectStatus status, GLTF.Schema.GLTFRoot root, FileRegistry reg, Bytes[] memoryimages, Limits limits, ImportTextureMetadataRegistry importTextureMetadataRegistry)
            {
                this.port = api;
                this.status = status;
                this._gltfRoot = root;
                this.reg = reg;
                this.memoryimages = memoryimages;
                this.materialChangedTopic = Topics.MaterialChanged(status.wref);
                this.importTextureMetadataRegistry = importTextureMetadataRegistry;

                if (this._gltfRoot.ExtensionsUsed != null)
                {
                    this.specGlossExtensionPresent =
                        this._gltfRoot.ExtensionsUsed.Contains("KHR_materials_pbrSpecularGlossiness");
                    this.unlitExtensionPresent = this._gltfRoot.ExtensionsUsed.Contains("KHR_materials_unlit");
                    this.extTextureTransformPresent = this._gltfRoot.ExtensionsUsed.Contains("EXT_texture_transform");
                    this.khrTextureTransformPresent = this._gltfRoot.ExtensionsUsed.Contains("KHR_texture_transform");
                }

                int textureLimit = Constants.MaxDimension;
                if (limits != null && !string.IsNullOrEmpty(limits.textureSize) &&
                    limits.textureSize == "hi")
                {
                    textureLimit = Constants.HighTextureSize;
                }

                this.maxTextureSize = textureLimit;
            }

            public bool Increment(Api api)
            {
                return false;
            }

            /// <summary>
            /// Texture callback registered by SetTextureListener. Every finished texture ends one
            /// progress segment, even a failed one; only successful textures reach the metadata
            /// registry and the material registry, and none do while the status has an injected
            /// video.
            /// </summary>
            public void OnTexture(string texturekey, TextureStatus cb)
            {
                if (!cb.finished)
                {
                    return;
                }

                this.status.EndProgressSegment(this.port, -2);

                if (cb.state != Status.State.Ok)
                {
                    return;
                }

                if (status.injectedVideo != null)
                {
                    return;
                }

                this.importTextureMetadataRegistry?.UpdateTexture(cb.key, cb.texture);

                materialRegistry.OnTexture(texturekey, cb.texture);
            }

            public void NodeAdded(UnityGameObject obj)
            {
            }

            /// <summary>
            /// Builds materials in glTF order so each registry index matches the glTF material
            /// index, then averages the collected colors. For example a red material and a blue one
            /// give (0.5, 0, 0.5, 1); with no materials the average is white. The result is
            /// converted to gamma space before being stored on the status.
            /// </summary>
            public void ConstructAllMaterials()
            {
                this.avgColorWeight = 0f;
                this.avgColor = Color.clear;

                if (this._gltfRoot.Materials != null)
                {
                    for (int i = 0; i < this._gltfRoot.Materials.Count; i++)
                    {
                        var m = this._gltfRoot.Materials[i];
                        this.ConstructMaterial(m, i);
                    }
                }

                if (this.avgColorWeight > 0f)
                {
                    avgColor /= this.avgColorWeight;
                }
                else
                {
                    avgColor = Color.white;
                }

                this.status.lodColor = this.avgColor.gamma;
            }

            /// <summary>
            /// Chooses one of four material maps: spec-gloss when the material uses that extension,
            /// unlit when it uses the unlit extension, otherwise metal-rough with the custom shader
            /// if one is named, or the default metal-rough. It then sets factors, registers texture
            /// listeners into the slot list and fills empty textures with defaults, and finally
            /// adds one color to the running average.
            /// </summary>
            private void ConstructMaterial(GLTF.Schema.Material def, int materialIndex)
            {
                IUniformMap defaultLoadingMaterialMap;
                if (this.specGlossExtensionPresent && def.Extensions != null &&
                    def.Extensions.ContainsKey("KHR_materials_pbrSpecularGlossiness"))
                {
                    if (!string.IsNullOrEmpty(this.CustomShaderName))
                    {
                        defaultLoadingMaterialMap = new SpecGlossMap(this.CustomShaderName, this.MaximumLod);
                    }
                    else
                    {
                        defaultLoadingMaterialMap = new SpecGlossMap(this.MaximumLod);
                    }
                }
                else if (this.unlitExtensionPresent && def.Extensions != null &&
                         def.Extensions.ContainsKey("KHR_materials_unlit"))
                {
                    defaultLoadingMaterialMap = new UnlitMap(this.MaximumLod);
                }
                else if (!string.IsNullOrEmpty(this.CustomShaderName))
                {
                    defaultLoadingMaterialMap = new MetalRoughMap(this.CustomShaderName, this.MaximumLod);
                }
                else
                {
                    defaultLoadingMaterialMap = new MetalRoughMap(this.MaximumLod);
                }

                defaultLoadingMaterialMap.Name = def.Name;
                defaultLoadingMaterialMap.AlphaMode = def.AlphaMode;
                defaultLoadingMaterialMap.DoubleSided = def.DoubleSided;

                var slots = new List<(string,string)>();

                // Registered materials get a random depth bias and instancing; the slot list is
                // registered now and filled by the SetTextureListener calls below, since the
                // record keeps the same list.
                if (materialIndex >= 0)
                {
                    var material = defaultLoadingMaterialMap.Material;
                    material.SetFloat("_DepthBiasFactor", LoaderUtils.RandomDepthBiasFactor());
                    material.SetFloat("_DepthBiasOffset", LoaderUtils.RandomDepthOffsetFactor());
                    material.enableInstancing = true;
                    materialRegistry.Register(materialIndex, material, slots);
                }
                else
                {
                    this._defaultLoadedMaterial = defaultLoadingMaterialMap.Material;
                }

                IMetalRoughUniformMap metalRoughLoadingMaterialMap = defaultLoadingMaterialMap as IMetalRoughUniformMap;
                IUnlitUniformMap unlitLoadingMaterialMap = defaultLoadingMaterialMap as IUnlitUniformMap;

                // dbusFromTexture holds a color declared for the base texture by the color
                // extension, if any; dfactorFromTexture holds the base or diffuse factor. Both
                // feed the average color.
                System.Nullable<Color> dbusFromTexture = null;
                Color dfactorFromTexture = Color.white;

                if (def.PbrMetallicRoughness != null)
                {
                    if (unlitLoadingMaterialMap != null || metalRoughLoadingMaterialMap != null)
                    {
                        var pbr = def.PbrMetallicRoughness;

                        if (unlitLoadingMaterialMap != null)
                        {
                            unlitLoadingMaterialMap.BaseColorFactor =
                                dfactorFromTexture = pbr.BaseColorFactor.ToUnityColorRaw();

                            if (pbr.BaseColorTexture != null)
                            {
                                SetTextureListener(def, pbr.BaseColorTexture.Index, false, base_slot, slots);

                                unlitLoadingMaterialMap.BaseColorTexture = GetDefaultTextureAndColor(def,
                                    unlitLoadingMaterialMap.BaseColorTexture, pbr.BaseColorTexture.Index.Id,
                                    Texture2D.whiteTexture, out dbusFromTexture);
                                unlitLoadingMaterialMap.BaseColorTexCoord = pbr.BaseColorTexture.TexCoord;
                                this.ApplyTextureTransform(pbr.BaseColorTexture, unlitLoadingMaterialMap.Material, base_slot);
                            }
                        }
                        else
                        {
                            metalRoughLoadingMaterialMap.BaseColorFactor =
                                dfactorFromTexture = pbr.BaseColorFactor.ToUnityColorRaw();

                            if (pbr.BaseColorTexture != null)
                            {
                                SetTextureListener(def, pbr.BaseColorTexture.Index, false, base_slot, slots);

                                metalRoughLoadingMaterialMap.BaseColorTexture = GetDefaultTextureAndColor(def,
                                    metalRoughLoadingMaterialMap.BaseColorTexture,
                                    pbr.BaseColorTexture.Index.Id,
                                    Texture2D.whiteTexture,
                                    out dbusFromTexture);
                                metalRoughLoadingMaterialMap.BaseColorTexCoord = pbr.BaseColorTexture.TexCoord;
                                this.ApplyTextureTransform(pbr.BaseColorTexture, metalRoughLoadingMaterialMap.Material, base_slot);
                            }

                            metalRoughLoadingMaterialMap.MetallicFactor = pbr.MetallicFactor;

                            if (pbr.MetallicRoughnessTexture != null)
                            {
                                // The metallic-roughness texture is read as linear data, unlike
                                // color textures which are sampled as sRGB.
                                SetTextureListener(def, pbr.MetallicRoughnessTexture.Index, true, metallic_roughness_slot, slots);
                                // Passing -1 as the texture id skips the per-image color lookup,
                                // so only a color extension on the material itself can supply the
                                // placeholder.
                                metalRoughLoadingMaterialMap.MetallicRoughnessTexture = GetDefaultTexture(def,
                                    metalRoughLoadingMaterialMap.MetallicRoughnessTexture, -1,
                                    Texture2D.blackTexture);
                                metalRoughLoadingMaterialMap.MetallicRoughnessTexCoord =
                                    pbr.MetallicRoughnessTexture.TexCoord;
                                this.ApplyTextureTransform(pbr.MetallicRoughnessTexture, metalRoughLoadingMaterialMap.Material, metallic_roughness_slot);
                            }

                            metalRoughLoadingMaterialMap.RoughnessFactor = pbr.RoughnessFactor;
                        }
                    }
                }

                ISpecGlossUniformMap specGlossLoadingMaterialMap = defaultLoadingMaterialMap as ISpecGlossUniformMap;
                if (specGlossLoadingMaterialMap != null)
                {
                    // The spec-gloss map is chosen only when the material has this extension, so
                    // the lookup here is expected to succeed.
                    var specGloss = def.Extensions["KHR_materials_pbrSpecularGlossiness"] as
                        GLTF.Schema.KHR_materials_pbrSpecularGlossinessExtension;

                    specGlossLoadingMaterialMap.DiffuseFactor =
                        dfactorFromTexture =
                            specGloss.DiffuseFactor.ToUnityColorRaw();

                    if (specGloss.DiffuseTexture != null)
                    {
                        SetTextureListener(def, specGloss.DiffuseTexture.Index, false, spec_diffuse_slot, slots);
                        specGlossLoadingMaterialMap.DiffuseTexture = GetDefaultTextureAndColor(def,
                            specGlossLoadingMaterialMap.DiffuseTexture,
                            -1, Texture2D.whiteTexture, out dbusFromTexture);
                        specGlossLoadingMaterialMap.DiffuseTexCoord = specGloss.DiffuseTexture.TexCoord;
                        this.ApplyTextureTransform(specGloss.DiffuseTexture, specGlossLoadingMaterialMap.Material, spec_diffuse_slot);
                    }

                    specGlossLoadingMaterialMap.SpecularFactor = specGloss.SpecularFactor.ToUnityVector3Raw();
                    specGlossLoadingMaterialMap.GlossinessFactor = specGloss.GlossinessFactor;
                    if (specGloss.SpecularGlossinessTexture != null)
                    {
                        SetTextureListener(def, specGloss.SpecularGlossinessTexture.Index, false, spec_gloss_slot, slots);
                        specGlossLoadingMaterialMap.SpecularGlossinessTexture = GetDefaultTexture(def,
                            specGlossLoadingMaterialMap.SpecularGlossinessTexture, -1,
                            Texture2D.blackTexture);
                    }
                }

                // Normal, occlusion and emissive textures apply to spec-gloss and metal-rough
                // maps; unlit materials ignore them.
                if (specGlossLoadingMaterialMap != null || metalRoughLoadingMaterialMap != null)
                {
                    if (def.NormalTexture != null)
                    {
                        SetTextureListener(def, def.NormalTexture.Index, true, normal_slot, slots);
                        defaultLoadingMaterialMap.NormalTexture = GetDefaultTexture(def,
                            defaultLoadingMaterialMap.NormalTexture, -1,
                            Texture2D.whiteTexture);
                        defaultLoadingMaterialMap.NormalTexCoord = def.NormalTexture.TexCoord;
                        defaultLoadingMaterialMap.NormalTexScale = def.NormalTexture.Scale;
                    }

                    if (def.OcclusionTexture != null)
                    {
                        defaultLoadingMaterialMap.OcclusionTexStrength = def.OcclusionTexture.Strength;
                        SetTextureListener(def, def.OcclusionTexture.Index, true, occulusion_slot, slots);
                        defaultLoadingMaterialMap.OcclusionTexture = GetDefaultTexture(def,
                            defaultLoadingMaterialMap.OcclusionTexture, -1,
                            Texture2D.whiteTexture);
                    }

                    defaultLoadingMaterialMap.EmissiveFactor = def.EmissiveFactor.ToUnityColorRaw();

                    if (def.EmissiveTexture != null)
                    {
                        SetTextureListener(def, def.EmissiveTexture.Index, false, emissive_slot, slots);
                        defaultLoadingMaterialMap.EmissiveTexture = GetDefaultTexture(def,
                            defaultLoadingMaterialMap.EmissiveTexture, -1,
                            Texture2D.blackTexture);
                        defaultLoadingMaterialMap.EmissiveTexCoord = def.EmissiveTexture.TexCoord;
                    }
                }

                // Each material counts with weight one; when the base texture declares a color,
                // its linear value is multiplied by the factor, otherwise the factor alone is
                // added.
                this.avgColorWeight += 1f;
                if (dbusFromTexture != null)
                {
                    avgColor += dbusFromTexture.Value.linear * dfactorFromTexture;
                }
                else
                {
                    avgColor += dfactorFromTexture;
                }
            }

            /// <summary>
            /// Maps glTF wrap modes to Unity's; anything other than clamp or mirrored repeat,
            /// including repeat itself, becomes Repeat.
            /// </summary>
            private static TextureWrapMode Translate(GLTF.Schema.WrapMode gltfWrapMode)
            {
                switch (gltfWrapMode)
                {
                    case GLTF.Schema.WrapMode.ClampToEdge:
                        return TextureWrapMode.Clamp;
                    case GLTF.Schema.WrapMode.MirroredRepeat:
                        return TextureWrapMode.Mirror;
                    default:
                        return TextureWrapMode.Repeat;
                }
            }

            /// <summary>
            /// Returns the Unity filter mode and whether mipmaps are wanted. Unity has no separate
            /// mip interpolation, so NearestMipmapLinear maps to bilinear; None and unknown values
            /// fall back to bilinear with mipmaps.
            /// </summary>
            private static (FilterMode, bool) Translate(GLTF.Schema.MinFilterMode gltfMinFilterMode)
            {
                switch (gltfMinFilterMode)
                {
                    case GLTF.Schema.MinFilterMode.Nearest:
                        return (FilterMode.Point, false);
                    case GLTF.Schema.MinFilterMode.Linear:
                        return (FilterMode.Bilinear, false);
                    case GLTF.Schema.MinFilterMode.NearestMipmapNearest:
                        return (FilterMode.Point, true);
                    case GLTF.Schema.MinFilterMode.LinearMipmapNearest:
                        return (FilterMode.Bilinear, true);
                    case GLTF.Schema.MinFilterMode.NearestMipmapLinear:
                        return (FilterMode.Bilinear, true);
                    case GLTF.Schema.MinFilterMode.LinearMipmapLinear:
                        return (FilterMode.Trilinear, true);
                    case GLTF.Schema.MinFilterMode.None:
                        return (FilterMode.Bilinear, true);
                    default:
                        Debug.LogWarning(
                            $"Unhandled GLTF MinFilterMode.  Defaulting to LinearMipmapNearest.");
                        return (FilterMode.Bilinear, true);
                }
            }

            /// <summary>
            /// Only in annotated mode: allocates a metadata entry per registry texture key and
            /// fills source and high-resolution flag once, so a texture shared by several materials
            /// keeps its first values.
            /// </summary>
            private void CollectTextureMetadata(string wref, TextureParams textureParams, GLTF.Schema.Image gltfImage)
            {
                if (importTextureMetadataRegistry == null)
                {
                    return;
                }

                string key = FileRegistry.TextureKey(wref, textureParams);
                var metadata = importTextureMetadataRegistry.AllocTextureMetadata(key);
                if (metadata.source == null)
                {
                    metadata.source = wref;
                    var limits = GetGltfExtension<Limits>(gltfImage, "BRILATO_limits");
                    if (limits != null)
                    {
                        metadata.highRes = limits.textureSize == "hi";
                    }
                }
            }

            /// <summary>
            /// Registers one texture for one shader slot. The texture key combines the glTF texture
            /// index with the texture parameters, so the same image with different sampling gets
            /// separate keys. External images are requested by absolute URI; embedded images by a
            /// per-image name built from the status reference, passing their bytes. Each
            /// registration adds a progress segment and keeps the handle on the status when the
            /// registry returned a valid one.
            /// </summary>
            private void SetTextureListener(GLTF.Schema.Material material, GLTF.Schema.TextureId gltfTextureId,
                bool linear, string slotname, List<(string, string)> slots)
            {
                var gltfTexture = gltfTextureId.Value;
                int gltfTextureIndex = gltfTextureId.Id;
                var gltfImageId = gltfTexture.Source;
                if (gltfImageId == null)
                {
                    Debug.LogWarning("GLTF texture " + gltfTextureIndex + " has no image.");
                    return;
                }
                int imageIndex = gltfImageId.Id;
                var gltfImage = gltfImageId.Value;
                var uri = gltfImage.Uri;
                
                // Level-of-detail loading is used only for remote statuses and images referenced
                // by URI; embedded images always load at full size.
                bool lod = true;
                if (this.status.local)
                {
                    lod = false;
                }

                if (string.IsNullOrEmpty(uri))
                {
                    lod = false;
                }

                var textureParams = CreateTextureParams(material, gltfImageId.Value, gltfTexture.Sampler, linear, lod);
                var textureKey = gltfTextureIndex + "/" + textureParams.ToKey();

                if (!string.IsNullOrEmpty(uri))
                {
                    slots.Add((slotname, textureKey));

                    uri = this.status.Absolute(uri);
                    CollectTextureMetadata(uri, textureParams, gltfImage);

                    this.status.progress.AddSegment(1);
                    TextureStatus.ListenerHandle lid = reg.AddTextureListener(uri,
                        (status) => OnTexture(textureKey, status), textureParams);
                    if (lid)
                    {
                        this.status.AddTextureRef(lid);
                    }
                }
                else
                {
                    // An embedded image without copied bytes is skipped, and its slot is not
                    // recorded, so the material keeps its default texture.
                    if (this.memoryimages == null || imageIndex < 0 || imageIndex >= this.memoryimages.Length)
                        return;

                    slots.Add((slotname, textureKey));

                    var wref = this.status.wref + "/images/" + imageIndex;
                    CollectTextureMetadata(wref, textureParams, gltfImage);
                    this.status.progress.AddSegment(1);
                    TextureStatus.ListenerHandle lid = reg.AddTextureListener(wref,
                        this.memoryimages[imageIndex].data,
                        (status) => OnTexture(textureKey, status), textureParams);
                    if (lid)
                    {
                        this.status.AddTextureRef(lid);
                    }
                }
            }

            /// <summary>
            /// Builds the parameters the registry uses to load and key a texture: wrap and filter
            /// from the sampler, or repeat, bilinear and mipmaps when there is none. Target bounds
            /// come from the bounds extension and are kept only for LOD loads, but any bounds
            /// larger than the size limit are scaled down in every case.
            /// </summary>
            private TextureParams CreateTextureParams(GLTF.Schema.Material material, GLTF.Schema.Image image,
                GLTF.Schema.SamplerId gltfSamplerId, bool linear, bool lod)
            {
                TextureWrapMode wrapU = TextureWrapMode.Repeat;
                TextureWrapMode wrapV = TextureWrapMode.Repeat;
                FilterMode filter = FilterMode.Bilinear;
                bool mipmap = true;

                if (gltfSamplerId != null)
                {
                    var sampler = gltfSamplerId.Value;

                    wrapU = Translate(sampler.WrapS);
                    wrapV = Translate(sampler.WrapT);

                    var (minf, minm) = Translate(sampler.MinFilter);

                    switch (sampler.MagFilter)
                    {
                        // A nearest magnification filter is consistent only with a point
                        // minification filter, and a linear one only with a non-point filter;
                        // mismatches are logged, and the minification filter is used.
                        case GLTF.Schema.MagFilterMode.Nearest:
                            // typically the max filter is bilinear - but it can be point as long as the min filter is point
                            if ((minf != FilterMode.Point))
                            {
                                Debug.LogWarning("Unsupported GLTF Min/Mag Filter combination: " + sampler.MinFilter +
                                                 " / " + sampler.MagFilter.ToString());
                            }
                            break;
                        case GLTF.Schema.MagFilterMode.Linear:
                            if ((minf == FilterMode.Point))
                            {
                                Debug.LogWarning("Unsupported GLTF Min/Mag Filter combination: " + sampler.MinFilter +
                                                 " / " + sampler.MagFilter.ToString());
                            }
                            break;
                    }

                    filter = minf;
                    mipmap = minm;
                }

                var bounds = GetBounds(material, image);
                var newBounds = new Vector2Int { x = 0, y = 0 };
                if (image != null && lod)
                {
                    newBounds = bounds;
                }

                int maxDimension = this.maxTextureSize;
                // A per-image limits extension with "hi" raises the ceiling for that image alone.
                Limits limits = GetGltfExtension<Limits>(image, "BRILATO_limits");
                if (limits != null && !string.IsNullOrEmpty(limits.textureSize) && limits.textureSize == "hi")
                {
                    maxDimension = Constants.HighTextureSize;
                }

                if (bounds.x > maxDimension || bounds.y > maxDimension)
                {
                    newBounds = bounds.ScaleTo(maxDimension);
                }

                return new TextureParams
                {
                    filter = filter,
                    linear = linear,
                    lod = lod,
                    mipmap = mipmap,
                    wrapU = wrapU,
                    wrapV = wrapV,
                    bounds = newBounds
                };
            }

            /// <summary>
            /// Returns the existing texture if set, otherwise a 1x1 texture of the color declared
            /// for the texture or material, otherwise the given fallback.
            /// </summary>
            private Texture GetDefaultTexture(GLTF.Schema.Material material, Texture first, int textureid,
                Texture last)
            {
                if (first != null)
                {
                    return first;
                }

                Texture2D color = TextureFromColor(DefaultColorFor(material, textureid));
                if (color != null)
                {
                    return color;
                }

                return last;
            }

            /// <summary>
            /// Like GetDefaultTexture, but always reports the declared color so the caller can
            /// include it in the average color even when an existing texture is returned.
            /// </summary>
            private Texture GetDefaultTextureAndColor(GLTF.Schema.Material material, Texture first, int textureid, Texture last, out Color? color)
            {
                color = DefaultColorFor(material, textureid);
                if (first != null)
                {
                    return first;
                }

                Texture2D tcolor = TextureFromColor(color);
                if (tcolor != null)
                {
                    return tcolor;
                }

                return last;
            }

            private string GetTextureUri(int idx)
            {
                if (this._gltfRoot.Images == null || idx < 0 || idx >= this._gltfRoot.Images.Count)
                {
                    return null;
                }

                return this._gltfRoot.Images[idx].Uri;
            }

            /// <summary>
            /// Applies the texture-transform extension to a material slot, preferring the KHR
            /// version over the EXT one, each only when declared in extensionsUsed. Rotation and a
            /// non-default texCoord cannot be applied and only set warning flags.
            /// </summary>
            private void ApplyTextureTransform(GLTF.Schema.TextureInfo def, Material mat, string texName)
            {
                if (def.Extensions == null)
                {
                    return;
                }

                GLTF.Schema.ExtTextureTransformExtension extTextureTransform = null;

                if (this.khrTextureTransformPresent &&
                    def.Extensions.TryGetValue("KHR_texture_transform",
                        out GLTF.Schema.IExtension khrTransformExtension))
                {
                    GLTF.Schema.KHR_texture_transformExtension transformExtension =
                        khrTransformExtension as GLTF
                            .Schema.KHR_texture_transformExtension;
                    extTextureTransform = transformExtension;

                    if (transformExtension.Rotation != 0f)
                    {
                        warnTextureTransformRotation = true;
                    }
                }
                else if (this.extTextureTransformPresent &&
                         def.Extensions.TryGetValue("EXT_texture_transform", out GLTF.Schema.IExtension gltfExtension))
                {
                    extTextureTransform = gltfExtension as GLTF.Schema.ExtTextureTransformExtension;
                }
                else
                {
                    return;
                }

                if (extTextureTransform.TexCoord != GLTF.Schema.ExtTextureTransformExtension.TEXCOORD_DEFAULT)
                {
                    warnTextureTransformTexCoord = true;
                }

                // Unity measures the V offset from the other edge, so the offset becomes 1 minus
                // scale plus offset; for scale (1, 0.5) and offset (0, 0.25) the Unity V offset is
                // 0.25.
                var scale = extTextureTransform.Scale.ToUnityVector2Raw();
                var offset = extTextureTransform.Offset.ToUnityVector2Raw();

                //  Y-offset semantics are different than in GLTF
                mat.SetTextureOffset(texName, new Vector2(offset.x, 1 - (scale.y + offset.y)));
                mat.SetTextureScale(texName, scale);
            }

            /// <summary>
            /// Creates a 1x1 RGBA32 texture without mipmaps; Apply with makeNoLongerReadable true
            /// releases the CPU copy once uploaded.
            /// </summary>
            private Texture2D TextureFromColor(Color? color)
            {
                if (color == null)
                {
                    return null;
                }

                Texture2D result = new Texture2D(1, 1, TextureFormat.RGBA32, false, false);
                result.SetPixel(0, 0, color.Value);
                result.Apply(false, true);
                return result;
            }

            /// <summary>
            /// A color declared on the texture's image takes precedence over one declared on the
            /// material.
            /// </summary>
            private Color? DefaultColorFor(GLTF.Schema.Material material, int textureid)
            {
                Color? color = this.DefaultColorForTexture(textureid);
                if (color == null && material != null)
                {
                    color = this.GetExtensionColor(material.Extensions);
                }

                return color;
            }

            /// <summary>
            /// Negative or out-of-range ids return null, which is how callers passing -1 skip the
            /// image lookup.
            /// </summary>
            private Color? DefaultColorForTexture(int textureid)
            {
                if (this._gltfRoot.Textures == null || textureid < 0 || textureid >= this._gltfRoot.Textures.Count)
                {
                    return null;
                }

                var texture = this._gltfRoot.Textures[textureid];
                if (texture.Source != null && texture.Source.Value != null)
                {
                    return this.DefaultColorForImage(texture.Source.Value);
                }

                return null;
            }

            private Color? DefaultColorForImage(GLTF.Schema.Image image)
            {
                if (image != null)
                {
                    return this.GetExtensionColor(image.Extensions);
                }

                return null;
            }

            /// <summary>
            /// Returns the color from the color extension, or null when the dictionary is missing,
            /// the extension is absent or it has another type.
            /// </summary>
            private Color? GetExtensionColor(Dictionary<string, GLTF.Schema.IExtension> extensions)
            {
                if (extensions == null)
                {
                    return null;
                }

                if (extensions.TryGetValue("BRILATO_color", out GLTF.Schema.IExtension ext))
                {
                    GltfExtensions.Color extension = ext as GltfExtensions.Color;
                    if (extension != null)
                    {
                        return extension.color;
                    }
                }

                return null;
            }

            /// <summary>
            /// Image bounds are used when either dimension is at least 1; only when both are below
            /// 1 does the material's bounds extension apply.
            /// </summary>
            private static Vector2Int GetBounds(GLTF.Schema.Material material, GLTF.Schema.Image image)
            {
                Vector2Int bounds = new Vector2Int {x = 0, y = 0};
                if (image != null)
                {
                    bounds = GetExtensionBounds(image.Extensions);
                }

                if (bounds.x < 1 && bounds.y < 1 && material != null)
                {
                    bounds = GetExtensionBounds(material.Extensions);
                }

                return bounds;
            }

            /// <summary>
            /// Reads integer width and height from the bounds extension; any missing or mistyped
            /// extension gives (0, 0), meaning no size is known.
            /// </summary>
            private static Vector2Int GetExtensionBounds(Dictionary<string, GLTF.Schema.IExtension> extensions)
            {
                if (extensions == null)
                {
                    return new Vector2Int {x = 0, y = 0};
                }

                if (extensions.TryGetValue("BRILATO_boundsi", out GLTF.Schema.IExtension ext))
                {
                    Boundsi extension = ext as Boundsi;
                    if (extension != null)
                    {
                        return new Vector2Int {x = extension.x, y = extension.y};
                    }
                }

                return new Vector2Int {x = 0, y = 0};
            }
        }

        /// <summary>
        /// Registers the custom and standard extension factories once, before the first GltfLoader
        /// is constructed, so the parser can build these extension types in every file loaded
        /// through LoadOn.
        /// </summary>
        static GltfLoader()
        {
            GltfExtensions.Boundsi.Factory.Register();
            GltfExtensions.Color.Factory.Register();
            GltfExtensions.Limits.Factory.Register();
            GLTF.Schema.KHR_materials_unlitExtensionFactory.Register();
            GLTF.Schema.KHR_texture_transformExtensionFactory.Register();
            GLTF.Schema.WILD_layers_ExtensionFactory.Register();
        }

        public GltfLoader(Api api)
        {
            this.api = api;
        }

        private readonly Api api;

        /// <summary>
        /// Creates the per-load coordinator and queues the download-and-parse stage; everything
        /// else follows from that work's outputs.
        /// </summary>
        public void LoadOn(GameObjectStatus s)
        {
            var coord = new GltfCoordinator(s);
            api.RunWork(new ParserWork(this.api, s, coord, Constants.gltfPriority));
        }
        
        /// <summary>
        /// Returns the named extension when it exists and has type T, otherwise default(T), so
        /// callers can test the result for null without checking the property or its dictionary
        /// first.
        /// </summary>
        internal static T GetGltfExtension<T>(GLTF.Schema.GLTFProperty prop, string extname)
        {
            if (prop == null || prop.Extensions == null)
            {
                return default(T);
            }

            if (prop.Extensions.TryGetValue(extname, out GLTF.Schema.IExtension ext) && (ext is T val))
            {
                return val;
            }

            return default(T);
        }

        /// <summary>
        /// Raw bytes of one buffer or image; offset records where a GLB chunk started in the file
        /// and is zero for decoded data.
        /// </summary>
        private class Bytes
        {
            public byte[] data;
            public long offset;
        }
    }
}
