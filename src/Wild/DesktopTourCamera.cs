/*
 * Drives a desktop camera that follows a presentation's viewpoint while this player attends it
 * rather than presents it. Init registers the camera with the head as an alternate camera and
 * copies the head's culling mask and skybox. Enabling subscribes to room switches, and each switch
 * rewires the room's viewpoint, role and presentation events into UpdatePresentationState.
 * Starting a tour overrides the head camera and copies the head pose; Update then eases position,
 * rotation and field of view toward the viewpoint, or back toward the head pose while Stopping.
 * OnEnable wires nothing unless Init has already set the player controller.
 */
using UnityEngine;
using WildMath;

namespace Wild {
class DesktopTourCamera: MonoBehaviour {
  public Camera camera { get; private set; }
  public Skybox skybox { get; private set; }

  public event System.Action TourStarted;
  public event System.Action TourEnded;

  /// <summary>
  /// Stopping means the camera is still easing back to the head before the override is released.
  /// </summary>
  private enum State {
    Stopped,
    Stopping,
    Running
  }

  /// <summary>
  /// Chooses the rotation source while running: the viewpoint's rotation (Tour), or the live head
  /// rotation (Head) once the user starts looking around.
  /// </summary>
  private enum Target {
    None,
    Tour,
    Head
  }

  private struct TargetView {
    public Vector3 worldPosition;
    public Quaternion worldRotation;
    public float fov;
  }

  private PlayerController playerController;
  private State state;
  private Target rotationTarget;

  private void Awake() {
    camera = gameObject.AddComponent<Camera>();
    // Starts disabled; StopTourImmediately disables it again at the end of a tour.
    camera.enabled = false;
    camera.stereoTargetEye = StereoTargetEyeMask.None;
    
    skybox = gameObject.AddComponent<Skybox>();
  }

  private void OnDestroy() {
    if (playerController) {
      // Removes the alternate camera registration made in Init.
      playerController.head.RemoveAlternateCamera(camera);
    }
  }

  public void Init(PlayerController playerController) {
    this.playerController = playerController;
    var head = playerController.head;
    head.AddAlternateCamera(camera, HeadController.AlternateCameraFlags.MatchPostProcessing);
    head.OnCullingMaskChanged += OnCullingMaskChanged;
    head.OnSkyBoxChanged += OnSkyboxChanged;
    
    // Applies the current culling mask and skybox at once, since the handlers only fire on later
    // changes.
    OnCullingMaskChanged(head);
    OnSkyboxChanged(head, head.SkyboxMaterial);
  }

  private void OnCullingMaskChanged(HeadController head) {
    camera.cullingMask = head.vrCamera.cullingMask;
  }

  private void OnSkyboxChanged(HeadController head, Material material) {
    skybox.material = material;
  }

  /// <summary>
  /// Each call aims rotation at the tour viewpoint and cancels motor movement; subscribing,
  /// overriding the head camera, snapping to the head pose and raising TourStarted happen only when
  /// the state was not already Running.
  /// </summary>
  private void StartTouring() {
    rotationTarget = Target.Tour;
    playerController.motor.Cancel();
    
    if (state != State.Running) {
      playerController.motor.OnLookInitiated += OnLookInitiated;
      
      playerController.head.OverrideCam = camera;
      
      transform.position = playerController.head.transform.position;
      transform.rotation = playerController.head.transform.rotation;
      
      TourStarted?.Invoke();
    }

    state = State.Running;
  }

  /// <summary>
  /// Does nothing when already Stopped; otherwise it releases the override, unsubscribes the look
  /// handler, clears the rotation target and raises TourEnded.
  /// </summary>
  private void StopTourImmediately() {
    if (state != State.Stopped) {
      state = State.Stopped;
      camera.enabled = false;

      playerController.head.OverrideCam = null;
      playerController.motor.OnLookInitiated -= OnLookInitiated;
      rotationTarget = Target.None;

      TourEnded?.Invoke();
    }
  }

  /// <summary>
  /// Only a Running tour can stop. Without immediate, it enters Stopping and Update finishes the
  /// stop after the camera reaches the head pose.
  /// </summary>
  private void StopTouring(bool immediate = false) {
    if (state == State.Running) {
      if (immediate) {
        StopTourImmediately();
      } else {
        state = State.Stopping;
      }
    }
  }

  private void OnRoomSwitch(RoomController oldRoom, RoomController newRoom) {
    if (oldRoom) {
      oldRoom.OnViewpointNav -= OnViewpointNav;
      oldRoom.OnPresentationRoleChanged -= OnPresentationRoleChanged;
      oldRoom.space.OnPresentationStateChanged -= OnPresentationStateChanged;
    }
    
    if (newRoom) {
      newRoom.OnViewpointNav += OnViewpointNav;
      newRoom.OnPresentationRoleChanged += OnPresentationRoleChanged;
      newRoom.space.OnPresentationStateChanged += OnPresentationStateChanged;

      UpdatePresentationState(newRoom.space.PresentationActive, newRoom.IsPresenter);
    } else {
      // Leaving every room ends the tour at once, with no easing back.
      StopTourImmediately();
    }
  }

  private void UpdatePresentationState(bool presentationActive, bool isPresenter) {
    // Touring applies only to an attendee of an active presentation; being the presenter or having
    // no active presentation stops it.
    if (presentationActive && !isPresenter) {
      StartTouring();
    } else {
      StopTouring();
    }
  }

  private void OnPresentationStateChanged(bool presentationActive) {
    UpdatePresentationState(presentationActive, playerController.primaryRoom.IsPresenter);
  }

  private void OnPresentationRoleChanged(bool isPresenter) {
    UpdatePresentationState(playerController.primaryRoom.space.PresentationActive, isPresenter);
  }

  private void OnViewpointNav(string viewpointId) {
    if (state != State.Running) {
      return;
    }
    
    // Navigating to a non-empty viewpoint id cancels motor movement and hands rotation back from
    // the head to the viewpoint.
    if (!string.IsNullOrEmpty(viewpointId)) {
      playerController.motor.Cancel();
      rotationTarget = Target.Tour;
    }
  }

  private void OnEnable() {
    if (playerController) {
      playerController.OnRoomSwitch += OnRoomSwitch;
      // Treats enabling as a switch from no room into the primary room, so handlers are wired and
      // the presentation state is checked right away.
      OnRoomSwitch(null, playerController.primaryRoom);
    }
  }

  private void OnDisable() {
    if (playerController) {
      playerController.OnRoomSwitch -= OnRoomSwitch;
      // Mirrors OnEnable: it unhooks the room handlers and, with a null new room, stops the tour
      // at once.
      OnRoomSwitch(playerController.primaryRoom, null);
    }
  }

  private void OnLookInitiated() {
    // After the user looks around, the camera follows head rotation but keeps the viewpoint
    // position.
    rotationTarget = Target.Head;
  }

  /// <summary>
  /// Returns false when there is no valid viewpoint or rotationTarget is None, and Update then
  /// leaves the camera unchanged that frame. Viewpoint position and rotation are local to the space
  /// and are converted to world through the space transform.
  /// </summary>
  private bool GetRunningTargetView(out TargetView targetView) {
    // When running the current space is always the primary room
    RoomController room = playerController.primaryRoom;
    IViewpoint viewpoint = room.viewpoint;

    if (viewpoint == null || !viewpoint.IsValid) {
      targetView = new TargetView();
      return false;
    }

    Transform spaceTransform = room.space.spaceTransform;
    Transform headTransform = playerController.head.transform;
    
    switch (rotationTarget) {
      case Target.Tour:
        targetView.worldRotation = spaceTransform.TransformRotation(viewpoint.Rotation);
        break;
      
      case Target.Head:
        targetView.worldRotation = headTransform.rotation;
        break;
      
      default:
        targetView = new TargetView();
        return false;
    }
    
    targetView.worldPosition = spaceTransform.TransformPoint(viewpoint.Position);
    targetView.fov = viewpoint.FOV;
    return true;
  }

  private void Update() {
    if (state == State.Stopped) {
      return;
    }

    TargetView targetView;

    // The state could be stopping but the view has been set already - continue until the
    // target is reached
    if (state == State.Running) {
      if (!GetRunningTargetView(out targetView)) {
        return;
      }
    } else {
      var head = playerController.head;
      targetView = new TargetView {
        worldPosition = head.transform.position,
        worldRotation = head.transform.rotation,
        fov = head.vrCamera.fieldOfView
      };
    }

    Vector3 position = transform.position;
    Quaternion rotation = transform.rotation;

    bool positionDone;
    // Measures the gap with WMath.LInftyDeltaNorm and snaps below 0.001. Each frame the Lerp moves
    // the camera a fraction 10·deltaTime of the remaining gap; at 60 fps that is 10/60, about
    // 0.17.
    if (WMath.LInftyDeltaNorm(position, targetView.worldPosition) > 0.001f) {
      transform.position = Vector3.Lerp(position, targetView.worldPosition, 10f * Time.deltaTime);
      positionDone = false;
    } else {
      transform.position = targetView.worldPosition;
      positionDone = true;
    }
    
    // theta is the rotation between current and target; its x, y and z parts are near zero when
    // the two match, so the largest of them is the closeness test.
    Quaternion theta = rotation * Quaternion.Inverse(targetView.worldRotation);
    bool rotationDone;
    if (Mathf.Max(Mathf.Abs(theta.x), Mathf.Abs(theta.y), Mathf.Abs(theta.z)) > 0.001f) {
      transform.rotation = Quaternion.Slerp(rotation, targetView.worldRotation, 10f * Time.deltaTime);
      rotationDone = false;
    } else {
      transform.rotation = targetView.worldRotation;
      rotationDone = true;
    }

    // Field of view has no snap or completion check, so it keeps easing and never holds back the
    // stop.
    camera.fieldOfView =
        Mathf.Lerp(camera.fieldOfView, targetView.fov, 10f * Time.deltaTime);

    // The deferred stop completes only when both position and rotation have converged on the head
    // pose.
    if (positionDone && rotationDone && state == State.Stopping) {
      StopTourImmediately();
    }
  }
}
} // namespace Wild
