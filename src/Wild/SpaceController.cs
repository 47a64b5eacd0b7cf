/*
 * Base component for one loaded space. Init names the object after the space id, subscribes to
 * port messages for portals, space switches, room creation, crowd changes, gather requests and
 * visibility, and initialises the visibility and layer controllers it owns. It creates one
 * RoomController per player on request and counts open portals. When the player switches to
 * another space, or the last portal closes with no player present, it unloads itself and destroys
 * its GameObject in a coroutine. It also computes gather positions that seat other people in
 * curved rows in front of a gatherer, applies workshop or immersive shadow, lighting, fog and
 * skybox settings to a player's head, and forwards content, presentation and thumbnail calls to
 * overridable members.
 */
using Port;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Camera = UnityEngine.Camera;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;
using Transform = UnityEngine.Transform;
using Jalvofen;
using Debug = UnityEngine.Debug;

namespace Wild {
public abstract class SpaceController : WildspaceComponent {
  /// <summary>
  /// Both controllers are initialised in Init with this space's id and torn down in OnDestroy, with
  /// the layer controller first since it registers nodes in the visibility controller.
  /// </summary>
  public readonly VisibilityController visibilityController = new VisibilityController();
  protected readonly LayerController layerController = new LayerController();

  [Header("Mandatory References")]
  public Transform spaceTransform;

  [Header("Optional References")]
  public Collider spaceRect;

  [Header("Variables")]
  public Bounds spaceSize;

  /// Positions the players around a a workshop table.
  private static ConfigFloat ConfigSpawnRadius = Config.RegisterFloat("Config.Space.SpawnRadius", 1.4f, 0, 10, 
    "Radius around the table at which players are spawned.");

  /// <summary>
  /// Used as both divisor and modulus in GetGatherPosition, so it sets how many people sit in each
  /// row.
  /// </summary>
  private static ConfigInt configGatherNumColumns = Config.RegisterInt("Config.Gather.NumColumns", 4, 1, 10,
    "Number of players in a row in the Gather positioning algorithm.");
  private static ConfigFloat configGatherColOffset = Config.RegisterFloat("Config.Gather.DistanceBetweenCols", 0.3f, 0, float.PositiveInfinity,
    "Affects Gather positioning distance between players.");
  private static ConfigFloat configGatherRowOffset = Config.RegisterFloat("Config.Gather.DistanceBetweenRows", 0.75f, 0, float.PositiveInfinity,
    "Affects Gather positioning distance between rows.");
  /// <summary>
  /// Scales how far outer seats pull in toward the gatherer; at 0 each row is straight.
  /// </summary>
  private static ConfigFloat configGatherCurveFactor = Config.RegisterFloat("Config.Gather.GatherCurveFactor", 0.25f, 0, 1,
    "Affects curvature of group around gatherer.");

  /// <summary>
  /// Eight directions on a unit grid around the origin, starting at +Z and going clockwise seen
  /// from above. They are multiplied by the spawn radius, so with 1.4 the axis points land 1.4 from
  /// the centre and the diagonal ones about 1.98.
  /// </summary>
  private Vector3[] spawnPoints = new Vector3[8] {
      new Vector3(0, 0, 1), new Vector3(1, 0, 1), new Vector3(1, 0, 0), new Vector3(1, 0, -1),
      new Vector3(0, 0, -1), new Vector3(-1, 0, -1), new Vector3(-1, 0, 0), new Vector3(-1, 0, 1)
    };

  [Tooltip("Cause the PlayerController to issue a 'recenter' operation when headset presence is reaquired")]
  public bool recenterOnHmdPresence;
  [Tooltip("Tool mode for players in this space.")]
  public Tool.Mode toolMode;
  [Tooltip("Include the workshop in the visible layers when the player is in this space")]
  public bool showWorkshop;

  /// <summary>
  /// Set by Init; the welcome and login checks below compare it with fixed names.
  /// </summary>
  public string id { get; private set; }
  public virtual bool canEdit => false;

  /// <summary>
  /// Updated by OnCrowdManaged, which keeps at most one entry per person Id.
  /// </summary>
  readonly List<Port.Person> people = new List<Port.Person>();

  /// <summary>
  /// Created in Init, so room lookups before Init hit a null dictionary.
  /// </summary>
  private Dictionary<PlayerController, RoomController> rooms;

  private SpaceVC spaceVC;

  /// <summary>
  /// Written by OnSpaceSwitch and read by HealthCheck and DestroyMe to decide whether this space
  /// may unload.
  /// </summary>
  private bool playerPresent = false;
  private bool playerInWorkshop = false;
  /// <summary>
  /// Raised by portal open and lowered by portal close messages; HealthCheck only unloads at zero
  /// or below with no player present.
  /// </summary>
  int portalCount;

  public event Action OnSpaceReady;

  [HeaderAttribute("Workshop Transition Settings")]
  [SerializeField]
  private TransitionSetting workshopSettings = new TransitionSetting(5.0f);

  [SerializeField]
  private TransitionSetting emmersiveSettings = new TransitionSetting(25.0f);

  [Serializable]
  private class TransitionSetting {
    public float shadowDistance = 1f;
    public bool fogEnabled = false;
    public Color fogColor = Color.black;
    public float fogDensity = 0.0001f;
    public LightingManager.LightingMode lightingMode;
    public Skybox skybox = Skybox.Home;

    public TransitionSetting(float shadowDistance) {
      this.shadowDistance = shadowDistance;
    }
  }
  private enum Skybox { Home, Workspace, Immersive }

  internal Camera vipCamera { get; private set; }

  internal bool isWelcomeSpace => id == "WELCOME";
  internal bool isLoginSpace => id == "LOGIN";
  internal bool isNullSpace => id == "";

  internal virtual PresentationManager PresentationManager => null;

  public virtual IViewpointManager ViewpointManager => null;

  protected virtual ISpaceContentController SpaceContentController => null;

  public bool isReady { get; private set; }

  /// <summary>
  /// isReady is set before the event fires, so handlers and later callers both see the space as
  /// ready.
  /// </summary>
  protected void SignalReady() {
    isReady = true;
    OnSpaceReady?.Invoke();
  }

  private void Awake() {
    // Cached for AudioListenerWorldScale, which passes straight through to it.
    spaceVC = GetComponent<SpaceVC>();
  }

  public virtual void Init(string spaceId) {
    id = spaceId;
    gameObject.name = "Space_" + spaceId;

    portalCount = 0;
    this.rooms = new Dictionary<PlayerController, RoomController>();

    var messageManager = gameObject.GetComponent<SpaceMessageManager>();
    if (messageManager != null) {
      messageManager.Init(this);
    }

    // These subscriptions include the space id, but the space switch, crowd and gather
    // subscriptions below do not, so every loaded space receives those.
    port.msg.Add<PortalVC>("ws_PoO_" + id, OnPortalOpen);
    port.msg.Add<PortalVC>("ws_PoC_" + id, OnPortalClose);
    // Catch heads arriving/leaving the space. Used for counting reachable people, and hence for
    // portal garbage collection.
    port.msg.Add<string>("ws_SpSwitch", OnSpaceSwitch);
    port.msg.Add<RoomCreateRequest>("ws_SpRC_" + id, OnRoomCreateRequest);
    port.msg.Add<Port.CrowdManaged>("_crowdman", OnCrowdManaged);
    port.msg.Add<PersonMovingSerializer>("ws_GatherRequest", OnGatherRequest);

    // The visibility controller is initialised first because the layer controller registers nodes
    // in it.
    visibilityController.Init(port, id);
    layerController.Init(visibilityController, port, id);
    port.msg.Add<Port.Trail, bool>("ws_Vis_Set_" + id, SetVisibility);
  }

  protected virtual void OnDestroy() {
    // Mirrors Init; id must be unchanged since Init for the removals to match.
    port.msg.Remove<PortalVC>("ws_PoO_" + id, OnPortalOpen);
    port.msg.Remove<PortalVC>("ws_PoC_" + id, OnPortalClose);
    port.msg.Remove<string>("ws_SpSwitch", OnSpaceSwitch);
    port.msg.Remove<RoomCreateRequest>("ws_SpRC_" + id, OnRoomCreateRequest);
    port.msg.Remove<Port.CrowdManaged>("_crowdman", OnCrowdManaged);
    port.msg.Remove<PersonMovingSerializer>("ws_GatherRequest", OnGatherRequest);
    port.msg.Remove<Trail, bool>("ws_Vis_Set_" + id, SetVisibility);

    layerController.OnDestroy();
    visibilityController.OnDestroy();
  }

  public void SetVisibility(Port.Trail trail, bool visible) {
    // An unknown trail is ignored.
    var node = visibilityController.GetNode(trail);
    if (node != null) {
      node.visible = visible;
    }
  }

  private void OnGatherRequest(PersonMovingSerializer pms) {
    // The gatherer's own scale.x is used as the player scale for every computed seat.
    Vector3 pos = pms.currentTransform.position;
    var gaze = pms.currentTransform.rotation * Vector3.forward;
    // Project to XZ plane.
    var rot = Quaternion.LookRotation(new Vector3(gaze.x, 0.0f, gaze.z), Vector3.up);
    int index = 0;
    // Null entries and the gatherer are skipped, so seats are numbered 0, 1, 2 and so on across
    // the remaining people. The same message object is reused but serialized before the next
    // person, so each message carries its own seat.
    foreach (var p in port.people) {
      if (p == null || p.Id == pms.id) continue;
      pms.currentTransform.position = GetGatherPosition(index, pos, rot, pms.currentTransform.scale.x);
      // Turns each gathered person to face the gatherer's position.
      pms.currentTransform.rotation = Quaternion.LookRotation(pos - pms.currentTransform.position, Vector3.up);
      port.DirectMessage(p.Id, "Pmo_gather", pms.SerializeToJson().ToJSON());
      index++;
    }
  }

  /// <summary>Gather everyone around a person.</summary>
  public void GatherAll(string gathererDeviceId, Vector3 position, Quaternion rotation, float scale, string parentId) {
    // Uses the same seating as OnGatherRequest but builds the message from the arguments and sends
    // it to every person except the gatherer.
    PersonMovingSerializer pms = new PersonMovingSerializer();
    pms.id = gathererDeviceId;
    pms.targetId = parentId;
    pms.currentTransform.scale = new Vector3(scale, scale, scale);
    Vector3 pos = position;
    var gaze = rotation * Vector3.forward;
    // Project to XZ plane.
    var rot = Quaternion.LookRotation(new Vector3(gaze.x, 0.0f, gaze.z), Vector3.up);
    int index = 0;
    foreach (Port.Person p in port.people) {
      if (p.Id == gathererDeviceId) continue;
      pms.currentTransform.position = GetGatherPosition(index, pos, rot, scale);
      pms.currentTransform.rotation = Quaternion.LookRotation(pos - pms.currentTransform.position, Vector3.up);
      port.DirectMessage(p.Id, "Pmo_gather", pms.SerializeToJson().ToJSON());
      index++;
    }
  }

  /// <summary>Gather only specified device around a person.</summary>
  public void GatherDevice(string gathererDeviceId, Vector3 position, Quaternion rotation, float scale, string deviceId, string parentId) {
    PersonMovingSerializer pms = new PersonMovingSerializer();
    pms.id = gathererDeviceId;
    pms.targetId = parentId;
    pms.currentTransform.scale = new Vector3(scale, scale, scale);
    Vector3 pos = position;
    var gaze = rotation * Vector3.forward;
    // Project to XZ plane.
    var rot = Quaternion.LookRotation(new Vector3(gaze.x, 0.0f, gaze.z), Vector3.up);
    int index = 0;
    // Always uses seat 0, which with the default settings and scale 1 is 0.925 ahead and 0.3 to
    // the left of the gatherer.
    pms.currentTransform.position = GetGatherPosition(index, pos, rot, scale);
    pms.currentTransform.rotation = Quaternion.LookRotation(pos - pms.currentTransform.position, Vector3.up);
    port.DirectMessage(deviceId, "Pmo_gather", pms.SerializeToJson().ToJSON());
  }

  /// Get the position to gather a person, relative to the gathering person, at index
  /// in the ordered map of existing players from the position of the gathering device, rotation of the device
  /// and adjusted for scale of users
  private static Vector3 GetGatherPosition(int index, Vector3 pos, Quaternion rot, float playerScale) {
    // Seats alternate left and right and move outward: with 4 columns, indices 0 to 3 give cols
    // -1, 1, -3, 3, and index 4 starts the next row at -1. With the default values index 2 sits
    // 0.9 to the left and 1 - 3 * 0.3 * 0.25 = 0.775 ahead, so outer seats curve in. Scale
    // multiplies both axes, so every distance grows with the player.
    int rows = index / configGatherNumColumns.Value;
    int unshifted = index % configGatherNumColumns.Value + 1;
    bool isEven = ((unshifted & 1) == 0);
    int cols = unshifted * (isEven ? 1 : -1) + (isEven ? -1 : 0);
    Vector3 forward = playerScale * (rot * Vector3.forward);
    Vector3 right = playerScale * (rot * Vector3.right);
    float colOffset = configGatherColOffset.Value * cols;
    float rowOffset = 1 + configGatherRowOffset.Value * rows - (Mathf.Abs(cols) * configGatherColOffset.Value * configGatherCurveFactor.Value);
    return pos + (forward * rowOffset) + (colOffset * right);
  }

  private void OnPortalOpen(PortalVC portal) {
    portalCount++;
  }

  private void OnPortalClose(PortalVC portal) {
    portalCount--;
    // Closing a portal can unload the space, but opening one never loads anything.
    HealthCheck();
  }

  /// <summary>
  /// A player's existing room is returned through req.room; only a newly created room is announced
  /// on "ws_SpRoomCreated".
  /// </summary>
  private void OnRoomCreateRequest(RoomCreateRequest req) {
    RoomController room;
    rooms.TryGetValue(req.player, out room);
    if (room == null) {
      room = new GameObject("RoomController_" + req.player.Id, typeof(RoomController)).GetComponent<RoomController>();
      // Parenting with worldPositionStays false keeps the room's local transform relative to the
      // space.
      room.transform.SetParent(transform, false);
      room.Init(req.player, this, id, transform, spaceTransform);
      rooms.Add(req.player, room);
      port.msg.Send<RoomController>("ws_SpRoomCreated", room);
    }
    req.room = room;
  }

  protected void OnSpaceSwitch(string spaceId) {
    // Is the player in this space?
    playerPresent = spaceId == id;

    // If the player isn't here
    if (!playerPresent) {
      // Destroy.
      Unload();
    }
  }

  private void OnCrowdManaged(Port.CrowdManaged crowd) {
    switch (crowd.Mode) {
      case Port.CrowdManaged.Modes.Added:
        foreach (var p in people) {
          // Duplicates are detected by Id; removal below uses List.Remove, which drops the first
          // entry equal to the given person.
          if (p.Id == crowd.Person.Id) {
            return;//already managed
          }
        }
        people.Add(crowd.Person);
        break;
      case Port.CrowdManaged.Modes.Removed:
        people.Remove(crowd.Person);
        break;
      default:
        break;
    }
  }

  public RoomController GetPlayerRoom(PlayerController player) {
    if (!rooms.ContainsKey(player)) {
      return null;
    }
    return rooms[player];
  }

  private void Unload() {
    // The unloading announcement goes out at once; the GameObject is only destroyed later by the
    // coroutine.
    port.msg.Send<string>("ws_SpUnloading", id);
    StartCoroutine(DestroyMe());
  }

  /// <summary>
  /// The unloaded message is sent just before Destroy. OnDestroy then removes the message
  /// subscriptions and tears down both controllers.
  /// </summary>
  private IEnumerator DestroyMe() {
    // Wait until no rooms are present.
    while (playerPresent && AnyoneHome()) {
      yield return null;
    }

    while (busyCaptureingSceneImage) {
      yield return null;
    }

    port.msg.Send<string>("ws_SpUnloaded", id);

    Destroy(gameObject);
    yield return null;
  }

  /// <summary>
  /// Checks every room; once one reports a player the OR stops calling IsPlayerPresent on the rest.
  /// </summary>
  private bool AnyoneHome() {
    bool anyoneHome = false;
    foreach (var kv in rooms) {
      anyoneHome = anyoneHome || kv.Value.IsPlayerPresent();
    }
    return anyoneHome;
  }

  private void HealthCheck() {
    // A present player or any open portal keeps the space loaded.
    if (playerPresent || portalCount > 0) {
      return;
    }
    Unload();
  }

  /// <summary>
  /// The preferred position is returned as given, while grid points are returned multiplied by the
  /// spawn radius. If nothing passes CanSpawn, the first point is used, for example (0, 0, 1.4)
  /// with a radius of 1.4.
  /// </summary>
  public Vector3 FindWorkshopSpawnPoint(Vector3 prefferedPosition, bool tryToUseCurrentPosition = true) {
    float spawnRadius = ConfigSpawnRadius.Value;
    if (tryToUseCurrentPosition && CanSpawn(prefferedPosition)) {
      return prefferedPosition;
    }
    for (int i = 0; i < spawnPoints.Length; i++) {
      if (CanSpawn(spawnPoints[i])) {
        return spawnPoints[i] * spawnRadius;
      }
    }
    return spawnPoints[0] * spawnRadius;
  }

  /// <summary>
  /// The base class accepts every position, so here the preferred position is used whenever
  /// tryToUseCurrentPosition is true.
  /// </summary>
  protected virtual bool CanSpawn(Vector3 standingPosition) {
    return true;
  }

  /// <summary>
  /// Home and any value without its own case return the home skybox.
  /// </summary>
  private Material SkyboxForMode(Skybox mode, IxmeViaAssets xrAssets) {
    switch (mode) {
      case Skybox.Workspace:
        return xrAssets.workshopSkybox;
      case Skybox.Immersive:
        return xrAssets.immersiveSykbox;
      default:
        return xrAssets.homeSkybox;
    }
  }

  /// <summary>
  /// Passing true applies the workshop settings and false the immersive ones. The lighting mode is
  /// set on the shared WildspaceController, not only on this player's head.
  /// </summary>
  public void EnterWorkspace(bool entering, HeadController playerHead) {
    var setting = entering ? workshopSettings : emmersiveSettings;

    playerHead.SetShadowDistance(setting.shadowDistance);

    var wildSpace = Singleton<WildspaceController>.Instance;
    wildSpace.lightingManager.SetLightingMode(setting.lightingMode);
    var xrAssets = wildSpace.xrAssets;
    Material skyboxMaterial = SkyboxForMode(setting.skybox, xrAssets);

    playerInWorkshop = entering;

    playerHead.SetSkybox(skyboxMaterial);

    playerHead.SetFog(setting.fogEnabled, setting.fogColor, setting.fogDensity);
  }

  public struct RelativeSimilarity {
    public string parentId;
    public Similarity localTransform;
  }

  /// <summary>
  /// Chooses the skybox by the same rule as EnterWorkspace without applying it.
  /// </summary>
  public Material GetSkybox(bool workshop) {
    TransitionSetting setting = workshop ? workshopSettings : emmersiveSettings;
    return SkyboxForMode(setting.skybox, Singleton<WildspaceController>.Instance.xrAssets);
  }

  /// <summary>
  /// The first camera set is kept; later calls only log a warning.
  /// </summary>
  public void SetVipCamera(Camera cam) {
    if (vipCamera == null) {
      vipCamera = cam;
      return;
    }
    Debug.LogWarning("VIP Camera for " + id + " has already been established", this);
  }

  public float AudioListenerWorldScale { 
    get => spaceVC.AudioListenerWorldScale; 
    set => spaceVC.AudioListenerWorldScale = value; 
  }

  #region Content
  public string CreateCamera(CreateCameraOptions opts) {
    UndoRedoAction undoRedoAction = null;
    // With no content controller, as in this base class, the id is null and no undo action or
    // thumbnail request follows.
    var id = SpaceContentController?.CreateCamera(opts, out undoRedoAction);
    if (undoRedoAction != null) {
      Wildspace.Events.SendUndoRedoAction(port.msg, undoRedoAction);
    }
    // A subclass that supplies a content controller must also override
    // RequestViewpointThumbnailUpdate, or requests with requestThumbnailUpdate throw
    // NotSupportedException.
    if (!string.IsNullOrEmpty(id) && opts.requestThumbnailUpdate) {
      RequestViewpointThumbnailUpdate(id);
    }
    return id;
  }

  /// <summary>
  /// Returns null when there is no content controller; the undo action is sent only if one was
  /// produced.
  /// </summary>
  public IDeleteContentOperation StartDeleteContent(DeleteContent3dOptions opts) {
    UndoRedoAction undoRedoAction = null;
    var operation = SpaceContentController?.StartDeleteContent3d(opts, out undoRedoAction);
    if (undoRedoAction != null) {
      Wildspace.Events.SendUndoRedoAction(port.msg, undoRedoAction);
    }
    return operation;
  }

  public void DeleteContentImmediate(string contentId) {
    var contentController = SpaceContentController;
    if (contentController != null) {
      UndoRedoAction undoRedoAction;
      contentController.DeleteContentImmediate(contentId, out undoRedoAction);
      // The undo action is sent after every call, with no null check, unlike CreateCamera and
      // StartDeleteContent.
      Wildspace.Events.SendUndoRedoAction(port.msg, undoRedoAction);
    }
  }
  #endregion
  #region Logging
  /// <summary>
  /// These run only in builds that define SPACE_CONTROLLER_LOG; otherwise the calls and their
  /// argument expressions are skipped.
  /// </summary>
  [Conditional("SPACE_CONTROLLER_LOG")]
  private void Log(object message) {
    Debug.Log(message);
  }

  [Conditional("SPACE_CONTROLLER_LOG")]
  private void LogWarning(object message) {
    Debug.LogWarning(message);
  }
  #endregion

  #region Presentation
  public virtual bool PresentationActive => false;
  public virtual string PresentationViewId => "";
  /// <summary>
  /// The empty accessors discard handlers, so subscribing on a space without presentation support
  /// never delivers any call.
  /// </summary>
  public virtual event Action<bool> OnPresentationStateChanged { add { } remove { } }

  public virtual bool HasPresenter(string userId) {
    return false;
  }

  public virtual void SetPresentationView(string viewId) {
  }
  public virtual void StopPresentation() {
  }
  /// <summary>
  /// Sends every player room in this space to the viewpoint.
  /// </summary>
  protected void PresentViewpoint(IViewpoint viewpoint) {
    foreach (var kv in rooms) {
      kv.Value.NavigateToViewpoint(viewpoint, false);
    }
  }

  protected void NotifyPlayerOfPresentationRole(string personId, GuideChanged.StatusTypes role) {
    foreach (var kv in rooms) {
      // Rooms are matched to the person by their player's Id.
      if (personId == kv.Key.Id) {
        kv.Value.UpdatePresentationRole(role);
      }
    }
  }
  #endregion
  #region Thumbnails
  /// <summary>
  /// In the base class both thumbnail calls throw NotSupportedException; spaces that support
  /// thumbnails override them.
  /// </summary>
  public virtual AsyncJob<string> RequestViewpointThumbnailUpdate(string viewpointId) {
    throw new NotSupportedException("Thumbnails not supported in this space");
  }
  public virtual void CancelViewpointThumbnailUpdate(string viewpointId) {
    throw new NotSupportedException("Thumbnails not supported in this space");
  }
  private bool busyCaptureingSceneImage = false;

  #endregion
  /// <summary>
  /// Returns false with a default value when the person, the room data under the space id plus "R",
  /// or the head data under "H" is missing.
  /// </summary>
  public bool TryGetUserHead(string deviceId, out SpaceController.RelativeSimilarity transform) {
    var person = port.GetPerson(deviceId);
    if (person == null) {
      transform = default;
      return false;
    }

    var personRoom = person.GetData(id + "R") as RoomSerializer;
    var head = person.GetData("H") as DeviceSerializer;
    if (personRoom == null || head == null) {
      transform = default;
      return false;
    }

    var roomTransform = personRoom.transform;
    // The head pose is stored relative to the person's room, so it is moved through the room
    // transform; the result is relative to the room's parent, whose id is returned alongside it.
    var roomHead = roomTransform.TransformPoint(head.position);//head transform is relative to room transform
    var roomHeadRotation = roomTransform.rotation * head.rotation;

    transform = new RelativeSimilarity {
      parentId = personRoom.parentId,
      localTransform = new Similarity(roomHead, roomHeadRotation, roomTransform.scale.x),
    };
    return true;
  }
}
}
