/*
 * Builds and maintains the scene view of one workspace from port messages. Init creates the lookup
 * dictionaries, sets up the child views and registers the message handlers. Entering the space
 * stores its data and applies space updates to the sun, artboard and units. New content that
 * passes CanSpawn is created from a template chosen by its id type, registered in objects and in a
 * per-type dictionary, and placed under viewT, under a parent object, or in limbo until that
 * parent exists. Deletion undoes the registration, and Unload captures a thumbnail before the
 * handlers are removed.
 */
using System;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using UnityEngine.Assertions;
using WildMath;

namespace Wild
{
  public class WorkspaceVC : SpaceVC
  {
    const string SPACE_NAME_PREFIX = "Space_";

    [Header("References")]
    public CaptureManager captureManager;
    public WorkshopVC workshop;
    public ArtboardVC artboard;
    public GridVC gridVC;
    public Units units;
    public GameObject emmersiveOnly;
    public Transform tableCenter;
    public LoadingVC loadingVC;

    [SerializeField]
    [Tooltip("Placeholder parent for content that is waiting for its parent content to be created.")]
    Transform limbo;
    [SerializeField]
    WorkspaceController workspaceController;

    [Header("Templates")]
    [SerializeField]
    GroupVC groupTemplate;
    [SerializeField]
    PropVC propTemplate;
    [SerializeField]
    CubitVC cubitTemplate;
    [SerializeField]
    MaterialVC materialTemplate;
    [SerializeField]
    CameraVC cameraTemplate;
    [SerializeField]
    TableMenuVC tableMenuTemplate;
    [SerializeField]
    AnnotationVC annotationTemplate;
    [SerializeField]
    SketchMeshVC sketchMeshTemplate;
    [SerializeField]
    DistanceContentVC distanceMeasureTemplate;
    [SerializeField]
    ValueVC valueTemplate;
    [SerializeField]
    BrowserVC browserTemplate;

    [SerializeField]
    TableMenuVC tableMenu;

    /// <summary>
    /// This stays null until the player enters this space.
    /// </summary>
    public Port.Space spaceData { get; private set; }

    /// <summary>
    /// Every spawned object, keyed by content id. A linked object is also listed under its target's
    /// id, so FindObject, GetFacet and parent lookups find it through either id.
    /// </summary>
    public Dictionary<string, SpaceObjectVC> objects { get; private set; }

    Dictionary<string, GroupVC> groups;
    Dictionary<string, CubitVC> cubits;
    Dictionary<string, PropVC> props;
    Dictionary<string, MaterialVC> materials;
    Dictionary<string, CameraVC> cameras;
    Dictionary<string, AnnotationVC> annotations;
    Dictionary<string, SketchMeshVC> sketchMeshes;
    Dictionary<string, DistanceContentVC> distanceMeasurements;
    Dictionary<string, ValueVC> values;
    Dictionary<string, BrowserVC> browsers;
    /// <summary>
    /// Children whose parent id was not yet in objects when they were placed, keyed by that parent
    /// id. Meanwhile the objects themselves sit under limbo.
    /// </summary>
    Dictionary<string, List<SpaceObjectVC>> pendingGroup = new Dictionary<string, List<SpaceObjectVC>>();

    /// <summary>
    /// Before the player has entered this space, spaceData is null and the base rule applies; after
    /// that, the space's own editable flag decides.
    /// </summary>
    public override bool canEdit => spaceData == null ? base.canEdit : spaceData.editable;

    /// <summary>
    /// Only Port_OnEnterSpace sets this. It gates teleport handling and the thumbnail taken on
    /// Unload.
    /// </summary>
    bool playerInSpace = false;

    SdkBackend backend;

    /// <summary>
    /// The dictionaries are created first because the handlers registered below read them. The
    /// child views receive this workspace before any message can reach it.
    /// </summary>
    public override void Init(string spaceID)
    {
      objects = new Dictionary<string, SpaceObjectVC>();
      groups = new Dictionary<string, GroupVC>();
      cubits = new Dictionary<string, CubitVC>();
      props = new Dictionary<string, PropVC>();
      materials = new Dictionary<string, MaterialVC>();
      cameras = new Dictionary<string, CameraVC>();
      annotations = new Dictionary<string, AnnotationVC>();
      sketchMeshes = new Dictionary<string, SketchMeshVC>();
      values = new Dictionary<string, ValueVC>();
      distanceMeasurements = new Dictionary<string, DistanceContentVC>();
      browsers = new Dictionary<string, BrowserVC>();

      base.Init(spaceID);

      workshop.Init(this);

      sun.Init(this);

      gridVC.Init(this);

      artboard.Init(this);

      loadingVC.Init(this);

      loadingVC.gameObject.SetActive(false);

      playerInSpace = false;

      backend = new SdkBackend(port);

      // Each Add here is matched by a Remove of the same key and delegate in OnDestroy.
      port.msg.Add<Port.ContentCreated>("_cntcre", Port_OnContentCreated);
      port.msg.Add<string>("_cntdel", Port_OnContentDeleted);

      port.msg.Add<Port.Content>("ws_EntrSp", Port_OnEnterSpace);
      port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleport);

      emmersiveOnly.SetActive(false);

      // Passing true keeps the instance's world pose while making tableCenter its parent.
      tableMenu = Instantiate(tableMenuTemplate, tableCenter, true);
      tableMenu.Init(this);

      port.msg.Add("dbg_frame_capture", DebugFrameSpaceCapture);

      // The capture manager starts now if the controller is already ready, and otherwise once
      // through OnSpaceReady. The mask holds only this object's layer; for example, layer 8 gives
      // 256.
      if (workspaceController.isReady)
      {
        captureManager.Init(viewpointManager, (1 << layer));
        captureManager.StartProcessing();
      }
      else
      {
        workspaceController.OnSpaceReady += OnSpaceReady;
      }
    }

    void OnSpaceReady()
    {
      // Unsubscribing first means this runs at most once per subscription.
      workspaceController.OnSpaceReady -= OnSpaceReady;
      captureManager.Init(viewpointManager, (1 << layer));
      captureManager.StartProcessing();
    }

    /// <summary>
    /// Undoes the registrations made in Init and the space update subscription made on entering.
    /// Unload also calls it.
    /// </summary>
    void OnDestroy()
    {
      port.msg.Remove("dbg_frame_capture", DebugFrameSpaceCapture);

      port.msg.Remove<Port.ContentCreated>("_cntcre", Port_OnContentCreated);
      port.msg.Remove<string>("_cntdel", Port_OnContentDeleted);

      port.msg.Remove<Port.Content>("ws_EntrSp", Port_OnEnterSpace);
      port.msg.Remove<bool, float>("ws_ptel_", OnPlayerTeleport);

      if (spaceData != null)
      {
        spaceData.OnUpdated -= Port_OnSpaceUpdated;
      }

      if (backend != null)
      {
        backend.OnDestroy();
      }
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing.
    /// </summary>
    public SpaceObjectVC FindObject(string id)
    {
      SpaceObjectVC obj;
      if (!objects.TryGetValue(id, out obj))
        return null;

      return obj;
    }

    protected override void Unload()
    {
      // Capture errors are caught and logged, so base.Unload and the handler removal below still
      // run.
      try
      {
        // Unity's bool test on an object is false once its GameObject has been destroyed.
        if (!gameObject)
        {
          Debug.LogError("Workspace Deleted before it unloaded");
        }
        else if (playerInSpace && WildspaceController.platformMode != WildspaceController.PlatformMode.AR)
        {
          CreateSpaceThumbnail();
        }
      }
      catch (Exception e)
      {
        Debug.LogError($"Error capturing image of workspace {id}: {e.Message}");
      }
      base.Unload();

      OnDestroy();
    }

    const float CaptureCubeWidth = 1.0f;
    const float CaptureCubeHeight = 1.5f;

    /// <summary>
    /// The artboard, table menu, grid and sun mesh are hidden so they stay out of the capture, then
    /// shown again. The shot is framed on viewT with GetCaptureBounds and stored under this
    /// workspace's id.
    /// </summary>
    void CreateSpaceThumbnail()
    {
      artboard.gameObject.SetActive(false);
      tableMenu.gameObject.SetActive(false);
      gridVC.gameObject.SetActive(false);

      sun.sunMesh.SetActive(false);

      var bounds = GetCaptureBounds();

      captureManager.FrameShot(viewT, bounds);
      captureManager.TakeCapture(id, layer);

      artboard.gameObject.SetActive(true);
      tableMenu.gameObject.SetActive(true);
      sun.gameObject.SetActive(true);
      gridVC.gameObject.SetActive(true);

      sun.sunMesh.SetActive(true);
    }

    /// <summary>
    /// Ignored until the player has entered this space. Inside the workspace the immersive-only
    /// objects are hidden and the grid collider is enabled; outside it, the reverse.
    /// </summary>
    void OnPlayerTeleport(bool inWorkspace, float size)
    {
      if (playerInSpace)
      {
        emmersiveOnly.SetActive(!inWorkspace);
        Collider col = gridVC?.gridCollision;
        if (col)
        {
          col.enabled = inWorkspace;
        }
      }
    }

    void Port_OnEnterSpace(Port.Content content)
    {
      // Only Space content whose id matches this workspace is accepted; anything else is ignored.
      if (!(content is Port.Space data))
      {
        return;
      }

      if (data.id != id)
      {
        return;
      }

      // spaceData must be set before the call below, because Port_OnSpaceUpdated returns early
      // while it is null.
      spaceData = data;

      playerInSpace = true;

      emmersiveOnly.SetActive(false);

      loadingVC.gameObject.SetActive(true);

      // Applies the space's current state once, then subscribes to later updates; OnDestroy
      // removes the subscription.
      Port_OnSpaceUpdated(content, content.content);
      data.OnUpdated += Port_OnSpaceUpdated;
    }

    /// <summary>
    /// The sun, artboard and units are each changed only when the update carries a value for them.
    /// A units value of None leaves the current units as they are.
    /// </summary>
    void Port_OnSpaceUpdated(Port.Content content, Port.ContentUpdate update)
    {
      var data = update as Port.SpaceUpdate;

      if (spaceData == null || spaceData.id != id)
      {
        return;
      }

      if (data.sunTransform.isSet)
      {
        sun.UpdateSun(data.sunTransform.value);
      }

      var localUpd = data.workshopTransform.isSet;
      var netUpd = data.workshopTransform.isSet;

      if (localUpd || netUpd)
      {
        // When the update carries a workshop transform, the artboard receives it together with the
        // update's sun transform.
        var trans = (localUpd ? data : spaceData.space).workshopTransform.value;
        var sun = (localUpd ? data : spaceData.space).sunTransform.value;

        artboard.UpdateArtboard(trans, sun);
      }

      if (data.units.value != Port.Units.None)
      {
        units.UpdateUnits(data.units.value);
      }
    }

    void Port_OnContentCreated(Port.ContentCreated data)
    {
      string id = data.content.id;
      // content is null for content that is not 3D. CanSpawn rejects null, so such messages end
      // here, as do ids already in objects.
      var content = data.content as Port.Content3d;

      // early return because this content cannot be attached to the hierarchy
      if (objects.ContainsKey(id) || !CanSpawn(content)) { return; }

      Port.Content3d src = null;
      // For a linked entry, the link target must be 3D content with content3d. Then src keeps the
      // entry and content becomes the target, whose id type picks the template, while the object
      // is still keyed by the entry's id.
      if (content.src != null)
      {
        if (!(content.src is Port.Content3d link) || link.content3d == null)
        {
          return;
        }

        src = content;
        content = link;
      }

      // choose how to create content based on its ID
      SpaceObjectVC obj = null;
      // Each id type selects a template and its per-type dictionary. Annotations and sketch meshes
      // are also told whether the content was created just now. An unmatched type leaves obj null.
      switch (content.IdType())
      {
        case "m":
          obj = InstantiateSO(groupTemplate, id, groups, content, src);
          PopulateGroup((GroupVC)obj, (Port.Group3d)content);
          break;
        case "c":
          obj = InstantiateSO(cubitTemplate, id, cubits, content, src);
          break;
        case "p":
          obj = InstantiateSO(propTemplate, id, props, content, src);
          break;
        case "d":
          obj = InstantiateSO(materialTemplate, id, materials, content, src);
          break;
        case "z":
          obj = InstantiateSO(cameraTemplate, id, cameras, content, src);
          break;
        case "b":
          var initAnno = new InitParams();
          initAnno.justCreated = data.justNow;
          obj = InstantiateSO(annotationTemplate, id, annotations, content, src, initAnno);
          break;
        case "sm":
          var initParams = new InitParams();
          initParams.justCreated = data.justNow;
          obj = InstantiateSO(sketchMeshTemplate, id, sketchMeshes, content, src, initParams);
          break;
        case "dm":
          obj = InstantiateSO(distanceMeasureTemplate, id, distanceMeasurements, content, src);
          break;
        case "val":
          obj = InstantiateSO(valueTemplate, id, values, content, src);
          break;
        case "wb":
          obj = InstantiateSO(browserTemplate, id, browsers, content, src);
          break;
      }


      // instantiate prefab in the correct location
      if (obj != null)
      {
        // Each new object's browserCommander is registered with the backend, and deletion removes
        // it again.
        backend.AddBrowser(id, obj.browserCommander);
        // forceUpdate makes the placement run even when the current parent id already matches.
        PlaceInHierarchy(obj, obj.parentId, true/* forceUpdate */);

        objects.Add(id, obj);
        // A linked object is also reachable by its target's id, unless that id equals the entry's
        // id or is already taken.
        if (src != null && content != null && id != content.id && !objects.ContainsKey(content.id))
          objects.Add(content.id, obj);
      }
      else
      {
        Debug.LogWarning("Space is trying to create an object of unknown type");
      }
    }

    void Port_OnContentUpdated(params object[] args)
    {
    }

    // handle the deletion of the content
    void Port_OnContentDeleted(string id)
    {
      // Unknown ids, including repeated deletes, are ignored.
      if (!objects.ContainsKey(id))
      {
        return;
      }

      var sp = objects[id];

      backend.RemoveBrowser(sp.browserCommander);

      // remove instantiated object from relevant dictionary
      switch (sp.contentType)
      {
        // The per-type dictionary is chosen by the object's contentType, not by its id type.
        case SpaceObject.Type.GROUP:
          groups.Remove(id);
          break;
        case SpaceObject.Type.PROP:
          props.Remove(id);
          break;
        case SpaceObject.Type.CUBIT:
          cubits.Remove(id);
          break;
        case SpaceObject.Type.MATERIAL:
          materials.Remove(id);
          break;
        case SpaceObject.Type.CAMERA:
          cameras.Remove(id);
          break;
        case SpaceObject.Type.ANNOTATION:
          annotations.Remove(id);
          break;
        case SpaceObject.Type.SKETCHMESH:
          sketchMeshes.Remove(id);
          break;
        case SpaceObject.Type.DISTANCE:
          distanceMeasurements.Remove(id);
          break;
        case SpaceObject.Type.BROWSER:
          browsers.Remove(id);
          break;
        case SpaceObject.Type.VALUE:
          values.Remove(id);
          break;
      }

      PruneSources();

      // The object leaves the lookups before its own OnDelete runs.
      objects.Remove(id);

      sp.OnDelete();
    }

    void PruneSources()
    {
    }

    /// <summary>
    /// Accepts content only if it is 3D with content3d, has a parent id, is not a viewpoint, and
    /// its parent chain reaches this workspace.
    /// </summary>
    bool CanSpawn(Port.Content3d content3D) {
      if (content3D == null || content3D.content3d == null || string.IsNullOrEmpty(content3D.parentid)) {
        return false;
      }

      if (content3D.IsViewpoint()) {
        return false;
      }

      // A direct child of this workspace is accepted without any lookup.
      string checkId = content3D.parentid;
      if (checkId == id) {
        return true;
      }

      const int maxHierarchyDepth = 15;
      const string markerAtRootParent = "[zprid]";

      int currentDepth = 0;
      // Walks up through port.FindContent until a found ancestor has this workspace's id. The walk
      // fails on an unknown ancestor, an empty parent id, the root marker, or once currentDepth
      // passes 15, so at most 16 ancestors are looked up. For example, with parent P whose parent
      // is this workspace, P is looked up, then the workspace, which returns true.
      while(!string.IsNullOrEmpty(checkId) && checkId != markerAtRootParent) {
        var ancestor = port.FindContent(checkId);
        if (ancestor == null) {
          return false;
        }

        if (ancestor.id == id) {
          return true;
        }

        checkId = ancestor.parentid;
        currentDepth++;
        if (currentDepth > maxHierarchyDepth) {
          return false;
        }
      }

      return false;
    }

    //
    // Instantiates the prefab of the supplied object, registers it with the container, and sets the metadata for it
    //
    T InstantiateSO<T>(T template, string id, Dictionary<string, T> lookup, Port.Content3d co, Port.Content3d link, InitParams initParams = null) where T : SpaceObjectVC
    {
      // The instance is added to its per-type dictionary before Init. Add throws if the id is
      // already there, and the objects check in Port_OnContentCreated guards against repeated ids.
      var inst = Instantiate(template);
      lookup.Add(id, inst);
      inst.Init(this, co, co.content3d, link, initParams);

      return inst;
    }

    void PopulateGroup(GroupVC g, Port.Group3d group)
    {
    }

    // will re/place the object in the correct place in the hierarchy
    public void PlaceInHierarchy(SpaceObjectVC obj, string parentId, bool forceUpdate = false)
    {
      // An object with no parent counts as having parent id null.
      var currentParentId = obj.parent == null ? null : obj.parent.id;

      // skip reparenting if we already know we don't have to
      if (currentParentId == parentId && !forceUpdate)
      {
        return;
      }

      // A parent id equal to space.id puts the object directly under viewT; any other id sends it
      // to a parent object.
      bool placeInWorkspace = parentId == space.id;

      // The object is first detached from its current parent, with viewT passed along, if that
      // parent is still registered.
      if (currentParentId != null)
      {
        SpaceObjectVC prevParentNode = null;
        objects.TryGetValue(currentParentId, out prevParentNode);
        if (prevParentNode != null)
        {
          prevParentNode.RemoveChild(obj, viewT, false);
        }
      }

      if (placeInWorkspace)
      {
        obj.SetParent(viewT);
      }
      else
      {
        TryPlaceObjectInParent(parentId, obj);
      }
    }

    /// <summary>
    /// If the parent is not registered yet, the object is queued in pendingGroup under that id and
    /// parked under limbo. Passing false keeps its local transform values rather than its world
    /// pose.
    /// </summary>
    void TryPlaceObjectInParent(string parentId, SpaceObjectVC obj) {
      if (objects.TryGetValue(parentId, out var parent)) {
        PlaceObjectInParent(parent, obj);
      }else {
        if (!pendingGroup.ContainsKey(parentId)) {
          pendingGroup[parentId] = new List<SpaceObjectVC>();
        }

        pendingGroup[parentId].Add(obj);
        obj.transform.SetParent(limbo, false);
      }
    }

    void PlaceObjectInParent(SpaceObjectVC parent, SpaceObjectVC obj)
    {
      // Null arguments are logged and ignored instead of throwing.
      if (obj == null || parent == null)
      {
        Debug.LogError($"Error while trying to place {obj} in group {parent}");
        return;
      }

      parent.AddChild(obj);
    }

    /// <summary>
    /// Splits a path id on underscores; for example, "a_b_c" becomes a, b, c.
    /// </summary>
    public IFacet GetFacet(string id)
    {
      return GetFacet(id.Split('_'));
    }

    /// <summary>
    /// The first element is looked up in objects, and any remaining elements, from index 1 on, are
    /// resolved by that object's GetFacet. An empty path or an unknown first id returns null.
    /// </summary>
    public IFacet GetFacet(IReadOnlyList<string> path)
    {
      if (path.Count > 0)
      {
        var id = path[0];
        if (path.Count > 0 && objects.TryGetValue(id, out var so))
        {
          if (path.Count > 1)
          {
            return so.GetFacet(new ReadOnlySlice<string>(path, 1));
          }
          return so;
        }
      }

      return null;
    }

    /// <summary>
    /// A box 1.0 wide and deep and 1.5 tall, with its base at y 0 and its centre at y 0.75. It is
    /// given in the space of viewT's parent and mapped into viewT's local space by viewT's
    /// worldToLocal times the parent's localToWorld.
    /// </summary>
    Bounds GetCaptureBounds()
    {
      var bounds = new Bounds(new Vector3(0.0f, CaptureCubeHeight / 2.0f, 0.0f), new Vector3(CaptureCubeWidth, CaptureCubeHeight, CaptureCubeWidth));
      return WildMathExtensions.TransformBounds(viewT.worldToLocalMatrix * viewT.parent.localToWorldMatrix, bounds);
    }

    /// <summary>
    /// Shows the capture bounds as a BoxCollider on viewT, reusing one if present, and frames the
    /// shot without taking a capture.
    /// </summary>
    void DebugFrameSpaceCapture()
    {
      var bounds = GetCaptureBounds();

      var col = viewT.GetComponent<BoxCollider>();

      if (!col)
      {
        col = viewT.gameObject.AddComponent<BoxCollider>();
      }

      col.center = bounds.center;
      col.size = bounds.size;
      // A disabled collider takes no part in physics, so it only marks the bounds.
      col.enabled = false;

      captureManager.FrameShot(viewT, bounds);
    }
  }
}
