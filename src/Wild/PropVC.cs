/*
 * Controls a prop's content: each update picks a main file reference, refreshes its metadata and
 * default bounds, reloads colliders, and starts a load chosen by file type through the shared file
 * registry. Results arrive on listener callbacks and are handed to PropView, as an instantiated
 * GameObject for GLTF and itga models or as a texture for images. A separately registered video is
 * injected into the model status whichever of the two finishes first. At most one game-object or
 * texture listener is held at a time, and metadata facets forward per-index highlighting to the
 * attached PropEffects.
 */
using System.Collections;
using System.Collections.Generic;
using Port;
//using Port.Geometry3d;
using UnityEngine;
using Status = Wild.Assets.Status;
using UnityEngine.Assertions;
using Wild.Assets;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
//using static Port.UUID.UUID4;
using Object = UnityEngine.Object;

namespace Wild
{
public class PropVC : PaintableVC
{
    public enum ModelType
    {
        ASSET,
        GLTF,
        IMAGE,
        ITGA,
        NONE
    }
    /// <summary>
    /// Reflects the last file LoadFile classified and stays NONE until then.
    /// </summary>
    public ModelType modelType { get; private set; } = ModelType.NONE;
    string loadedFileName = "";
    protected string mainFileKey = "";
    
    public override Port.Content3d content
    {
        get { return prop; }
        protected set { prop = value as Port.Prop; }
    }

    public override SpaceObject.Type contentType => SpaceObject.Type.PROP;
    public Prop.PropType propType => view.propType;
    public override string filename => loadedFileName;
    public string loadedWref { get; protected set; }
    public override string fileKey => mainFileKey;

    public bool meshCollidersEnabled { set { this.view.meshCollidersEnabled = value; } }
    const bool enableMeshColliders = true;

    readonly CollisionModel collisionmodel = new CollisionModel();

    private Port.Prop prop;

    PropView view;

    Wild.Assets.GameObjectStatus.ListenerHandle gameObjectListener;
    Wild.Assets.TextureStatus.ListenerHandle textureListener;
    Wild.Assets.VideoStatus.ListenerHandle videoListener;
    VideoStatus videoStatus = null;
    GameObjectStatus gameObjectStatus;

    private static ConfigBool configAddMeshColliders = Config.RegisterBool("Experiments.Colliders.AddMeshColliders", true, "Add mesh colliders to props.");

    /// <summary>
    /// Expects a lowercase extension including its dot, as LoadFile passes it; anything else logs
    /// an error and returns NONE, which LoadFile reports as a failed load.
    /// </summary>
    public static ModelType GetType(string extension) {
        switch (extension) {
            case ".gltf": case ".glb":
                return ModelType.GLTF;
            case ".unityprefab":
                return ModelType.ASSET;
            case ".png": case ".jpg": case ".jpeg":
                return ModelType.IMAGE;
            default:
                Debug.LogError("Unsupported file type for prop " + extension);
                return ModelType.NONE;
        }
    }

    void Awake()
    {
        view = GetComponent<PropView>();
    }

    public override void Init(
        SpaceVC space,
        Port.Content3d content,
        Port.Content3dUpdate update,
        Port.Content3d link3d,
        InitParams initParams = null
    ) {
        base.Init(space, content, update, link3d);
    }

    private bool IsBusy() {
        // A prop is busy while its photo reference carries the metadata status busy; such props
        // get the photo-sized default bounds.
        Port.Ref photoRef = ((Port.Content)prop).FindRef("photo");
        if (photoRef != null) {
            string status = photoRef.metadata.Get("status");
            if ("busy" == status) {
                return true;
            }
        }
        return false;
    }

    protected void UpdateMetadata(Port.Ref mainFile) {
        Port.Metadata metadata = null;
        // Metadata priority: the main file's when it has bounds, then an itga main file's even
        // without bounds, then the first thumbnail's, which may be null.
        if (mainFile != null && !string.IsNullOrEmpty(mainFile.metadata.Get("bounds")))
        {
            metadata = mainFile.metadata;
        }
        if (metadata == null) {
            if (mainFile != null && mainFile.name == "itga") {
                metadata = mainFile.metadata;
            } else {
                metadata = GetThumbnailFile(((Port.Content) prop).refs)?.metadata;
            }
        }
        // Photos and busy props default to a thin 0.5 by 0.28125 by 0.02 box, everything else to a
        // unit cube, both centered at the origin.
        Bounds bounds = (mainFile is {isPhoto: true} || IsBusy())
            ? new Bounds(Vector3.zero, new Vector3(0.5f, 0.28125f, 0.02f))
            : new Bounds(Vector3.zero, Vector3.one);
        view.SetMetadata(metadata, bounds);
        
    }

    void OnVideoStatus(VideoStatus status) {
        if (!status.finished) return;

        if (status.state == Status.State.Ok) {
            this.videoStatus = status;
            if (gameObjectStatus != null) {
                gameObjectStatus.InjectVideo(status);
            }
        } else {
            // no error reporting in this case
        }
    }

    protected override void UpdateContent(Port.Content co, Port.ContentUpdate update) {
        base.UpdateContent(co, update);
        if (update is Port.PropUpdate propUpdate)
        {
            if (propUpdate.proptype.isSet) {
                view.ParseType(propUpdate.proptype.value);
            }
        }
        // An empty main file key means no main file has been seen yet, so the loading indicator is
        // spawned.
        if (string.IsNullOrEmpty(mainFileKey)) {
            view.SpawnLoadingProgressPrefab();
        }
        if (update.refs.Count > 0) {
            Port.Ref mainFile = GetMainFile(update.refs);
            if (mainFile != null) {
                mainFileKey = mainFile.name;
                UpdateMetadata(mainFile);
                UpdateColliders(mainFile);
                LoadFile(mainFile);
            } else if (string.IsNullOrEmpty(mainFileKey)) {
                UpdateMetadata(GetMainFile(((Port.Content) prop).refs));
            }
    
            Port.Ref videoFile = update.FindRef("VIDEO");
            if (videoFile != null) {
                FileRegistry registry = Wildspace.fileRegistry;

                // Any previous video listener is removed and the cached status dropped, so an old
                // video is never injected into a newly loaded model.
                if (videoListener) {
                    registry.RemoveVideoListener(videoListener);
                    videoListener.Invalidate();
                }
                videoStatus = null;

                SetVideoListener(registry.AddVideoListener(videoFile, this.OnVideoStatus));
            }
        }
    }

    private static Port.Ref GetMainFile(IList<Port.Ref> contentFiles) {
        Port.Ref fallback = null;
        // The first GLTFX, itga or photo ref wins wherever it sits; otherwise the first
        // non-thumbnail ref is the fallback. For refs [thumbnail, mesh, photo] the loop records
        // mesh as fallback, then returns photo.
        foreach (Port.Ref file in contentFiles) {
            switch (file.name) {
                case "GLTFX":
                    return file;
                case "itga":
                    return file;
                case "photo":
                    return file;
                default:
                    if (fallback == null && !file.isThumbnail) {
                        fallback = file;
                    }
                    break;
            }
        }
        if (fallback != null) {
            Debug.LogWarning("PropVC falling back to deprecated file : " + fallback.name);
        }
        return fallback;
    }

    private static Port.Ref GetThumbnailFile(IList<Port.Ref> contentFiles) {
        foreach (Port.Ref file in contentFiles) {
            if (file.isThumbnail) {
                return file;
            }
        }
        return null;
    }

    private void LoadFile(Port.Ref mainFile) {
        string url = mainFile.wref;
        // A wref equal to the last one is already loading or loaded, so the load is skipped.
        if (url == loadedWref) {
            return;
        }
        loadedWref = url;
        loadedFileName = url;

        FileRegistry registry = Wildspace.fileRegistry;

        if (registry == null) {
            view.FinishedLoading(false);
            return;
        }

        ModelType modelType = ModelType.NONE;
        if (mainFile.name == "itga") {
            modelType = ModelType.ITGA;
        } else {
            string extension = System.IO.Path.GetExtension(url).ToLower();
            // Compressed files are classified by the inner extension: model.glb.gz yields .glb and
            // so GLTF.
            if (extension == ".gz") {
                extension = System.IO.Path.GetExtension(System.IO.Path.GetFileNameWithoutExtension(url)).ToLower();
            }
            modelType = GetType(extension);
        }
        this.modelType = modelType;
        switch (modelType) {
            case ModelType.GLTF:
            case ModelType.ITGA:
                {
                    // Clearing the old status keeps OnVideoStatus from injecting into the previous
                    // model until the new one reports Ok.
                    gameObjectStatus = null;
                    Port.Ref layer = ((Port.Content) content).FindRef("layer");
                    SetGameObjectListener(registry.AddGameObjectListener(mainFile, layer, ((Port.Content) content).name, this.OnGameObjectStatus));
                    break;
                }
            case ModelType.IMAGE:
                {
                    // The lambda captures mainFile so the image callback knows which ref it
                    // belongs to, including its photo flag.
                    TextureStatus.Callback callback = (TextureStatus status) => { OnImageStatus(status, mainFile); };
                    TextureParams @params = new TextureParams { mipmap = true, filter = FilterMode.Bilinear, wrapU = TextureWrapMode.Clamp, wrapV = TextureWrapMode.Clamp };
                    SetTextureListener(registry.AddTextureListener(mainFile.wref, callback, @params));
                    break;
                }
            case ModelType.ASSET:
                Debug.LogWarning("Prefab props have been deprecated");
                view.FinishedLoading(false);
                break;
            case ModelType.NONE:
                view.FinishedLoading(false);
                break;
            default:
                Debug.LogError("Unhandled ModelType for " + ((Port.Content) content).id + " : " + modelType);
                view.FinishedLoading(false);
                break;
        }
    }

    private void UpdateColliders(Port.Ref mainFile) {
        if (mainFile == null) {
            collisionmodel.Clear();
        } else {
            // Only a non-null result is pushed to the view; a null main file clears the collision
            // model instead.
            ColliderCollectionSerializer changedColliders = collisionmodel.LoadChangedColliders(mainFile.metadata);
            if (changedColliders != null) {
                view.LoadColliders(changedColliders);
            }
        }
    }
    
    public override Bounds GetBounds() {
        return view.worldBounds;
    }

    protected override Bounds ComputeLocalBounds() {
        return view.localBounds;
    }

    public override void OnError(VCError error) {
        base.OnError(error);
        view.FinishedLoading(false);
    }

    private void OnGameObjectInstantiate(GameObject go) {
        // Cleared because the new instance changes the view bounds that ComputeLocalBounds
        // returns.
        boundsValid = false;
        // Mesh colliders are added only for MODEL props, and only when the AddMeshColliders
        // setting is on.
        bool colliders = this.propType == Prop.PropType.MODEL && configAddMeshColliders.Value;
        view.LoadInstance(go, colliders, gameObjectStatus.lodColor);
    }

    private void OnGameObjectStatus(GameObjectStatus status) {
        switch (status.state) {
            default:
                break;
            case Status.State.Ok:
                // Stored before Instantiate because OnGameObjectInstantiate reads its lodColor.
                gameObjectStatus = status;
                bool collidersOnThread = !configAddMeshColliders.Value;
                status.Instantiate(collidersOnThread, OnGameObjectInstantiate);
                // A video that finished before the model is injected here; the opposite order is
                // handled in OnVideoStatus.
                if (videoStatus != null) {
                    status.InjectVideo(videoStatus);
                }
                break;
            case Status.State.Failed:
                OnError(new VCError(status.error));
                break;
        }

    }

    private void OnImageStatus(TextureStatus status, Port.Ref file) {
        switch (status.state) {
            default:
                break;
            case Status.State.Ok:
                view.loadImage(status.texture, file.wref, file, file.isPhoto);
                break;
            case Status.State.Failed:
                OnError(new VCError(status.error));
                break;
        }
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        view.UnloadInstance();
        // Passing invalid handles makes the setters remove any active listener from the registry.
        SetGameObjectListener(Wild.Assets.GameObjectStatus.InvalidListener);
        SetTextureListener(Wild.Assets.TextureStatus.InvalidListener);
        SetVideoListener(Wild.Assets.VideoStatus.InvalidListener);
        gameObjectStatus = null;
        videoStatus = null;
    }

    /// <summary>
    /// Registering a game-object listener also drops any texture listener, and SetTextureListener
    /// does the reverse, so a change of model type never leaves both active.
    /// </summary>
    private void SetGameObjectListener(Wild.Assets.GameObjectStatus.ListenerHandle listener) {
        if (gameObjectListener) {
            Wildspace.fileRegistry.RemoveGameObjectListener(gameObjectListener);
        }
        if (textureListener) {
            Wildspace.fileRegistry.RemoveTextureListener(textureListener);
            textureListener = Wild.Assets.TextureStatus.InvalidListener;
        }
        gameObjectListener = listener;
    }

    private void SetTextureListener(Wild.Assets.TextureStatus.ListenerHandle listener) {
        if (gameObjectListener) {
            Wildspace.fileRegistry.RemoveGameObjectListener(gameObjectListener);
            gameObjectListener = Wild.Assets.GameObjectStatus.InvalidListener;
        }
        if (textureListener) {
            Wildspace.fileRegistry.RemoveTextureListener(textureListener);
        }
        textureListener = listener;
    }

    private void SetVideoListener(Wild.Assets.VideoStatus.ListenerHandle listener) {
        if (videoListener) {
            Wildspace.fileRegistry.RemoveVideoListener(videoListener);
        }
        videoListener = listener;
    }

    public override IFacet GetFacet(IReadOnlyList<string> path) {
        // A path such as [metadata, 3] yields a highlightable element for metadata index 3;
        // shorter paths, other heads or a non-numeric index go to the base.
        if (path.Count > 1 && path[0] == "metadata" && int.TryParse(path[1], out int index)) {
            return new AssetMetadataElement(this, index);
        } else {
            return base.GetFacet(path);
        }
    }

    /// <summary>
    /// Value handle that forwards highlight refcount changes for one metadata index to the prop's
    /// effects; facetId combines the controller id and the index.
    /// </summary>
    public struct AssetMetadataElement : IHighlightable, IFacet {
        public string facetId => vc.id + "_metadata_" + metadataIndex.ToString();

        private PropVC vc;
        private int metadataIndex;

        public AssetMetadataElement(PropVC vc, int metadataIndex) {
            this.vc = vc;
            this.metadataIndex = metadataIndex;
        }

        public void Decrement(HighlightState state) {
            // The bool test fails once the Unity controller is destroyed, so a leftover handle
            // does nothing; the cast requires effects to be a PropEffects.
            if (!vc) return;
            PropEffects pe = (PropEffects)vc.effects;
            pe.DecrementMetadataHighlight(metadataIndex, state);
        }

        public void Increment(HighlightState state) {
            if (!vc) return;
            PropEffects pe = (PropEffects)vc.effects;
            pe.IncrementMetadataHighlight(metadataIndex, state);
        }
    }
}
}
