/*
 * Turns desktop keyboard, mouse and gamepad input into a head pose and room position, and reports
 * that pose as a tracked head device. Port messages arrive at OnKeyboardInput, which tracks
 * modifier keys, starts or stops mouse look and drag actions, and sends axis events to handlers.
 * Those handlers call Move, which adds to a target room position, and Look, which adds to a target
 * yaw and pitch. Each LateUpdate eases the room toward targetPos, lerps the head's local rotation
 * toward targetRot while looking, and publishes poses through player.OnNewDesktopPoses. Init
 * registers the handlers and builds the helper transform and pose event that the later calls rely
 * on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild {
  public class HeadMotor : ControllerComponent, ITrackedDevice {

    /// <summary>
    /// Raised by SetLookMethod only when lookMethods goes from None to some method, so it fires
    /// once at the start of a look gesture rather than on every event.
    /// </summary>
    public event Action OnLookInitiated;

    /// <summary>
    /// Only affects mouse look; every other look source always squares its input in Look.
    /// </summary>
    private static ConfigBool configSquaredInput = Config.RegisterBool("Config.HeadMotor.SquaredInput", false, "Update target rotation by a factor proportional to the square of the input axis value");

    /// <summary>
    /// Held in degrees; StartDragging turns it into the cosine of (90 - limit) before handing it to
    /// the drag helper.
    /// </summary>
    private static ConfigFloat configProjectiveDragAngleLimit = Config.RegisterFloat("Config.HeadMotor.DragAngleLimit", 4, 0, 90, "Degrees below the horizon at which dragging cuts out");

    /// <summary>
    /// Held-input look gain: Look adds value*|value|*lookSpeed degrees per accepted event, so an
    /// arrow value of 0.5 adds 0.25*180 = 45 degrees to the target yaw.
    /// </summary>
    public float lookSpeed = 180;
    public float mouseLookSpeed = 1;
    /// <summary>
    /// Scroll delta is multiplied by this and then clamped to ±maxScrollSpeed, so a scroll of 3
    /// gives 6, which is cut to 4.
    /// </summary>
    public float scrollWheelSpeed = 2;
    float maxScrollSpeed = 4;
    /// <summary>
    /// Mouse axis deltas are clamped to ±2 before Look, so linear mouse look adds at most
    /// 2*mouseLookSpeed degrees per event.
    /// </summary>
    float maxMouseSpeed = 2;
    /// <summary>
    /// Look clamps the pitch target to ±this many degrees.
    /// </summary>
    public float verticalAngleClamp = 80;
    /// <summary>
    /// Legacy smoothing moves the room deltaTime*moveLerpMod of the remaining distance each frame,
    /// about 1/60 at 60 fps with the default of 1.
    /// </summary>
    public float moveLerpMod = 1;
    public float lookLerpMod = 1;
    /// <summary>
    /// Move multiplies its displacement by this whenever the room is not in the workshop.
    /// </summary>
    public float immersiveSpeedMod = 10;
    public float speedHeightMod = 0.5f;
    /// <summary>
    /// Recomputed only on the frame movement input starts, from the floor height at that moment,
    /// and then reused for the whole movement.
    /// </summary>
    float currentHeightSpeedMod = 1;
    /// <summary>
    /// The initial angleLimit is replaced with the converted config value whenever StartDragging
    /// finds that config flagged as modified.
    /// </summary>
    ProjectiveTranslationHelper projectiveTranslationHelper = new ProjectiveTranslationHelper() {
      angleLimit = 0.1391731f
    };

    public bool running {
      get;
      private set;
    }

    /// <summary>
    /// LateUpdate picks run or walk speed each frame from Shift, and uses it for both horizontal
    /// and vertical speed.
    /// </summary>
    private static ConfigFloat runSpeed = Config.RegisterFloat("Config.HeadMotor.RunSpeed", 2, float.NegativeInfinity, float.PositiveInfinity, null);

    private static ConfigFloat walkSpeed = Config.RegisterFloat("Config.HeadMotor.WalkSpeed", 0.5f, float.NegativeInfinity, float.PositiveInfinity, null);

    private const float heldLookMod = 1;
    private const float flipYMod = 1;
    /// <summary>
    /// Each input source applies at most one update per this period (about 11 ms), whatever rate
    /// its events arrive at.
    /// </summary>
    private const float minUpdatePeriod = (float)1 / 90;
    private float moveSpeed;
    private float verticalSpeed;
    /// <summary>
    /// rotX and rotY accumulate pitch and yaw in degrees; rotX stays within ±verticalAngleClamp
    /// after Look, while rotY is never wrapped.
    /// </summary>
    private float rotX;
    private float rotY;
    private Vector3 targetPos;
    private Vector3 targetRot;

    /// <summary>
    /// Cleared by Begin so the next LateUpdate resyncs targets from the current transforms before
    /// applying any input.
    /// </summary>
    private bool updated;

    private bool mouseInView;
    private bool mainMenuOpen;
    private bool hasExternalCameras => externalCameras > 0;
    /// <summary>
    /// Input is still handled while the main menu is open if at least one external camera is
    /// registered.
    /// </summary>
    private bool acceptInputEvents => !mainMenuOpen || hasExternalCameras;

    private DevicesEvent newPosesEvent;
    private float heightAboveFloor;
    private int teleportFloorMask;

    /// <summary>
    /// A count greater than zero keeps this motor active even when the menu is open or overlaid.
    /// </summary>
    public int externalCameras;

    private bool inactive => !running || !enabled || (ScreenUI.mainMenuOverlayed && !hasExternalCameras);

    /// <summary>
    /// Each axis source keeps a held flag, set on Down and cleared on Up or Empty, and a
    /// last-applied time used for throttling.
    /// </summary>
    bool wasdAxisDown;
    float lastWASDAxisTime;
    bool joystick1AxisDown;
    float lastJoystick1AxisTime;
    bool joystick2AxisDown;
    float lastJoystick2AxisTime;
    bool arrowAxisDown;
    float lastArrowAxisTime;
    float lastMouseAxisTime;

    enum MouseMoveAction {
      None,
      Looking,
      Moving
    }

    enum SmoothingMode {
      None,
      Exponential,
      Legacy
    }
    /// <summary>
    /// Move sets this to Legacy and dragging sets it to None, so a drag moves the room straight to
    /// the cursor's target.
    /// </summary>
    SmoothingMode smoothingMode;

    [Flags]
    private enum LookMethod {
      None = 0,
      Mouse = 1 << 0,
      WASD = 1 << 1,
      Arrows = 1 << 2,
    }

    [Flags]
    private enum ModifierMask {
      Empty = 0,
      Ctrl = 1 << 0,
      Alt = 1 << 1,
      Shift = 1 << 2,
    }

    const ModifierMask grabModifier = ModifierMask.Ctrl;

    /// <summary>
    /// Left and right keys are tracked apart so that releasing one Shift does not clear Shift while
    /// the other side is still held.
    /// </summary>
    private ModifierMask leftModifiersDown;
    private ModifierMask rightModifiersDown;
    private ModifierMask modifiersDown => leftModifiersDown | rightModifiersDown;
    private bool altDown => (modifiersDown & ModifierMask.Alt) == ModifierMask.Alt;
    private bool ctrlDown => (modifiersDown & ModifierMask.Ctrl) == ModifierMask.Ctrl;
    private bool shiftDown => (modifiersDown & ModifierMask.Shift) == ModifierMask.Shift;
    /// <summary>
    /// Holding Ctrl turns WASD from movement into looking.
    /// </summary>
    private bool wasdLookModifierDown => ctrlDown;

    private bool playerMoving;
    private Transform referenceTransform;
    private bool looking;
    private LookMethod lookMethods;
    /// <summary>
    /// mouseMoveAction is set when a button is pressed; activeMouseMoveAction only copies it when a
    /// mouse axis event arrives, so the cursor is locked only once the mouse actually moves.
    /// </summary>
    private MouseMoveAction mouseMoveAction;
    private MouseMoveAction activeMouseMoveAction;
    /// <summary>
    /// The InputKey of the button that started the action; only that button's release ends it.
    /// </summary>
    private long mouseMoveActionInitiator;
    /// <summary>
    /// targetPos at drag start; drag translations are added to this, not accumulated per event.
    /// </summary>
    private Vector3 grabTargetStart;
    private Camera headCamera;

    public VR.Role role {
      get { return VR.Role.Head; }
      // The role is fixed to Head, and assignments are ignored.
      set { }
    }

    public VR.DeviceType type => VR.DeviceType.Head;

    public bool online => !inactive;
    public bool validPose => true;
    public bool ignoreTransform => false;
    public Vector3 position => transform.localPosition;
    public Quaternion rotation => transform.localRotation;
    /// <summary>
    /// Holds the last per-event displacement computed by Move; it is not scaled by frame time.
    /// </summary>
    public Vector3 velocity { get; private set; } = Vector3.zero;
    public Vector3 angularVelocity => Vector3.zero;

    public Vector3 forward => transform.forward;

    public void Rumble(float amount = 500) {
    }

    /// <summary>
    /// Marks the motor running, wires the port messages, and builds a pose event that carries
    /// offline dummy hands. It then creates the yaw-only reference transform that Move uses, and
    /// applies the current presence before subscribing to later changes.
    /// </summary>
    public override void Init(PlayerController pc) {
      running = true;

      base.Init(pc);

      port.msg.Add<InputEvent>("ws_inputK_", OnKeyboardInput);
      port.msg.Add<bool, float>("ws_ptel_", OnPlayerTeleport);
      port.msg.Add<bool>("ws_mouseinview", OnMouseInView);
      port.msg.Add<bool>("ws_showMenu", OnToggleMenuWindow);

      newPosesEvent = new DevicesEvent(this,
        DummyVRDevice.offlineLeftHand,
        DummyVRDevice.offlineRightHand, null);

      teleportFloorMask = 1 << (int)LayerManager.WALL;

      if (referenceTransform == null) {
        referenceTransform = new GameObject("HeadMotorReference").transform;
        referenceTransform.parent = player.transform;
        referenceTransform.localEulerAngles = Vector3.zero;
        referenceTransform.localPosition = Vector3.zero;
      }

      headCamera = player.head.vrCamera;

      // running is already true here, so a Desktop presence leaves Begin as a no-op, and any other
      // presence runs Stop in full, which cancels input and zeroes the head rotation.
      OnPresenceUpdated(WildspaceController.presence);

      WildspaceController.OnPresenceUpdated += OnPresenceUpdated;
    }

    private void OnToggleMenuWindow(bool menuOpen) {
      mainMenuOpen = menuOpen;

      if (menuOpen) {
        // Opening the menu drops held inputs and any mouse action, so that movement does not
        // continue behind the menu.
        Cancel();
      }
    }

    private void OnMouseInView(bool entered) {
      mouseInView = entered;
    }

    /// <summary>
    /// Undoes every subscription made in Init and destroys the helper transform created there.
    /// </summary>
    private void OnDestroy() {
      WildspaceController.OnPresenceUpdated -= OnPresenceUpdated;

      port.msg.Remove<InputEvent>("ws_inputK_", OnKeyboardInput);
      port.msg.Remove<bool,float>("ws_ptel_", OnPlayerTeleport);
      port.msg.Remove<bool>("ws_mouseinview", OnMouseInView);
      port.msg.Remove<bool>("ws_showMenu", OnToggleMenuWindow);

      if (referenceTransform != null) {
        Destroy(referenceTransform.gameObject);
      }
    }

    /// <summary>
    /// Resyncing the target to the room's actual position stops smoothing from pulling the room
    /// back to a stale target.
    /// </summary>
    private void ForcePos() {
      targetPos = player.room.transform.position;
    }

    private void ForceRot() {
      targetRot = transform.localEulerAngles;
      // Local euler x comes back in 0..360, so it is converted to a signed pitch, for example 350
      // becomes -10, keeping Look's clamp meaningful.
      rotX = targetRot.x > 180 ? targetRot.x - 360 : targetRot.x;
      rotX = rotX < -180 ? rotX + 360 : rotX;
      rotY = targetRot.y;
    }

    private void OnPresenceUpdated(PlayerController.Presence presence) {
      if (presence == PlayerController.Presence.Desktop) {
        Begin();
      }
      else {
        Stop();
      }
    }

    /// <summary>
    /// Does nothing if already running; otherwise it clears updated so the next frame resyncs.
    /// </summary>
    public void Begin() {
      if (running) {
        return;
      }

      running = true;
      updated = false;
    }

    /// <summary>
    /// Cancels held inputs before stopping, and resets the head's local rotation to level.
    /// </summary>
    public void Stop() {
      if (!running)
        return;

      Cancel();
      running = false;
      transform.localEulerAngles = Vector3.zero;
    }

    /// <summary>
    /// Only workspaces are handled: the head turns to face the workspace and the new pose is
    /// published right away. ForceRot then makes the look targets match, and looking is cleared so
    /// no rotation lerp runs until the next look input.
    /// </summary>
    public void SetInitialTransform(SpaceController space) {
      if (space is WorkspaceController workspace) {
        looking = false;
        transform.rotation = Quaternion.LookRotation(workspace.spaceTransform.position - transform.position);
        player.OnNewDesktopPoses(newPosesEvent);
        ForceRot();
      }
    }

    /// <summary>
    /// Locks the cursor only during an active mouse look. Hides it while any look, move or axis
    /// input is held, shows it when the mouse moves with nothing active, and otherwise leaves
    /// visibility as it is.
    /// </summary>
    void UpdateCursorState() {
      var lockState = activeMouseMoveAction == MouseMoveAction.Looking ? CursorLockMode.Locked : CursorLockMode.None;
      var mouseMoveActive = false;
      var visible = false;

      if (activeMouseMoveAction == MouseMoveAction.Looking ||
        activeMouseMoveAction == MouseMoveAction.Moving ||
        wasdAxisDown ||
        joystick1AxisDown ||
        joystick2AxisDown ||
        arrowAxisDown) {
        mouseMoveActive = true;
        visible = false;
      }
      else if (CheckMouseMovement()) {
        mouseMoveActive = true;
        visible = true;
      }

      if (UnityEngine.Cursor.lockState != lockState) {
        UnityEngine.Cursor.lockState = lockState;
      }

      if (mouseMoveActive && UnityEngine.Cursor.visible != visible) {
        UnityEngine.Cursor.visible = visible;
      }
    }

    void LateUpdate() {
      // Nothing moves while inactive, presenting, or while the menu blocks input.
      if (inactive || PresentationMode.presenting || !acceptInputEvents) {
        return;
      }

      if (!updated) {
        ForcePos();
        ForceRot();
        updated = true;
      }

      if ((modifiersDown & ModifierMask.Shift) == ModifierMask.Shift) {
        moveSpeed = runSpeed.Value;
        verticalSpeed = runSpeed.Value;
      }
      else {
        moveSpeed = walkSpeed.Value;
        verticalSpeed = walkSpeed.Value;
      }

      // Floor height is sampled only on the frame movement starts. For example, at a height of 2
      // with walk speed 0.5, the modifier becomes 0.5 + 2*0.5 = 1.5.
      var wasPlayerMoving = CheckMovementInput();
      if (!playerMoving & wasPlayerMoving) {
        heightAboveFloor = GetHeightAboveFloor();
        currentHeightSpeedMod = GetMoveSpeedHeightModifier(heightAboveFloor);
      }
      playerMoving = wasPlayerMoving;

      UpdateCursorState();

      if (mouseInView) {
        var scroll = Input.mouseScrollDelta;

        // Scrolling pans the room vertically in world space, and only while the mouse is over the
        // view.
        if (scroll.y != 0) {
          var m = new Vector3(0, scroll.y * scrollWheelSpeed);
          m.y = Mathf.Clamp(m.y,-maxScrollSpeed, maxScrollSpeed);
          Move(m, true, false, true, true);
        }
      }

      var roomTransform = player.room.transform;
      // Room rotation is always passed through unchanged; only the position is eased.
      if (roomTransform.position != targetPos) {
        switch (smoothingMode) {
          case SmoothingMode.None:
            player.room.TeleportRoom(targetPos, roomTransform.rotation, false);
            break;
          case SmoothingMode.Exponential:
            // t = 1 - lambdaF^deltaTime makes the fraction of the gap covered depend on elapsed
            // time rather than on frame count.
            var lambdaF = Mathf.Pow(0.050000012f, 100);
            var t = 1 - Mathf.Pow(lambdaF, Time.deltaTime);
            player.room.TeleportRoom(Vector3.Lerp(roomTransform.position, targetPos, t), roomTransform.rotation, false);
            break;
          case SmoothingMode.Legacy:
            player.room.TeleportRoom(Vector3.Lerp(roomTransform.position, targetPos, Time.deltaTime * moveLerpMod), roomTransform.rotation, false);
            break;
        }      }

      if (looking) {
        var t = Time.deltaTime * lookLerpMod;

        // LerpAngle takes the shortest path across the 0/360 wrap, so a yaw going from 350 to 10
        // turns through 0 rather than back through 180.
        transform.localEulerAngles = new Vector3(
          Mathf.LerpAngle(transform.localEulerAngles.x, targetRot.x, t),
          Mathf.LerpAngle(transform.localEulerAngles.y, targetRot.y, t),
          Mathf.LerpAngle(transform.localEulerAngles.z, targetRot.z, t));
      }

      // Poses are published every active frame, even when nothing moved.
      player.OnNewDesktopPoses(newPosesEvent);
    }

    /// <summary>
    /// Casts straight down from the head against the room's interaction mask and returns the hit
    /// distance, or -1 when nothing is hit.
    /// </summary>
    float GetHeightAboveFloor() {
      var teleportMask = player.room.desktopInteractionMask;

      Ray ray = new Ray(transform.position, Vector3.down);
      if (TeleportToolController.TeleportRaycast(ray.origin, ray.direction, Mathf.Infinity, teleportMask, out var hit)) {
        return hit.distance;
      }
      else {
        return -1;
      }
    }

    /// <summary>
    /// With no floor found (a negative height), only the move speed is used, with no height bonus.
    /// </summary>
    float GetMoveSpeedHeightModifier(float height) {
      if (height < 0) {
        return moveSpeed;
      }

      return moveSpeed + height * speedHeightMod;
    }

    public bool CheckMouseMovement() {
      if (!running) {
        return false;
      }

      float x = Input.GetAxis("Mouse X");
      float y = Input.GetAxis("Mouse Y");

      if (x != 0 || y != 0) {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Only WASD and arrows count; gamepad sticks do not trigger the floor-height sample in
    /// LateUpdate.
    /// </summary>
    public bool CheckMovementInput() {
      return running && (wasdAxisDown || arrowAxisDown);
    }

    /// <summary>
    /// Sends ws_forceteltable when in the workshop and ws_forceworkshop otherwise, and does nothing
    /// without a room.
    /// </summary>
    void TryReturnAction() {
      var room = this.player.room;
      if (room) {
        if (room.inWorkshop) {
          port.msg.Send("ws_forceteltable");
        }
        else {
          port.msg.Send("ws_forceworkshop");
        }
      }
    }

    /// <summary>
    /// After a teleport the targets are resynced and the pitch is levelled; looking is set so the
    /// head lerps to the level target.
    /// </summary>
    private void OnPlayerTeleport(bool _inWorkshop, float _scaleMod) {
      ForcePos();
      ForceRot();

      targetRot.x = 0;
      rotX = 0;

      looking = true;
    }

    private void StartMouseMoveAction(MouseMoveAction action, long initiator) {
      mouseMoveAction = action;
      mouseMoveActionInitiator = initiator;
    }

    void StopMouseMoveAction() {
      mouseMoveAction = MouseMoveAction.None;
      activeMouseMoveAction = MouseMoveAction.None;
      mouseMoveActionInitiator = 0;
    }

    /// <summary>
    /// Sets up a projective drag on a horizontal plane and returns whether the helper accepted it.
    /// </summary>
    bool StartDragging() {
      if (!headCamera) {
        return false;
      }

      if (configProjectiveDragAngleLimit.modified) {
        // Example: a limit of 4 degrees gives cos(86°) ≈ 0.0698.
        projectiveTranslationHelper.angleLimit = Mathf.Cos((90 - configProjectiveDragAngleLimit.Value) * Mathf.Deg2Rad);
        configProjectiveDragAngleLimit.modified = false;
      }

      var teleportMask = player.room.desktopInteractionMask;

      // A zero interaction mask disables dragging entirely.
      if (teleportMask != 0) {
        var screenRay = headCamera.ScreenPointToRay(Input.mousePosition);

        Plane plane;
        if (TeleportToolController.TeleportRaycast(screenRay.origin, screenRay.direction, Mathf.Infinity, teleportMask, out RaycastHit hit)) {

          var up = Vector3.up;
          plane = new Plane(up, hit.point);
        }
        else {
          // Plane(normal, d) holds points where y = -d, so this plane lies one unit below the
          // camera ray's origin.
          plane = new Plane(Vector3.up, 1 - Vector3.Dot(screenRay.origin, Vector3.up));
        }

        // Captured before Start so later translations are measured from where the drag began.
        grabTargetStart = targetPos;
        return projectiveTranslationHelper.Start(screenRay.origin, screenRay.direction, plane);
      }

      return false;
    }

    void UpdateDragging() {
      var screenRay = headCamera.ScreenPointToRay(Input.mousePosition);

      // When the helper cannot produce a translation, the drag ends instead of leaving the room at
      // a stale point.
      if (projectiveTranslationHelper.Translation(screenRay.direction, out Vector3 translation)) {
        smoothingMode = SmoothingMode.None;
        targetPos = grabTargetStart + translation;
        // Dragging also requests Desktop presence.
        SetPresence();
      }
      else {
        StopMouseMoveAction();
      }
    }

    /// <summary>
    /// Axis z pans vertically in world space. x and y move on the ground plane relative to head
    /// yaw, or turn the head while Ctrl is held.
    /// </summary>
    void OnWASDAxisInput(Axis3InputEvent axis) {
      switch (axis.action) {
        case InputEvent.Action.Down:
          wasdAxisDown = true;
          break;
        case InputEvent.Action.Up:
        case InputEvent.Action.Empty:
          wasdAxisDown = false;
          ClearLookMethod(LookMethod.WASD);
          break;
      }

      if (wasdAxisDown && Time.time - lastWASDAxisTime >= minUpdatePeriod) {
        lastWASDAxisTime = Time.time;

        if (axis.value.z != 0) {
          var move = new Vector3(0, axis.value.z, 0);
          Move(move, true, false, true, true);
        }

        var vec = new Vector3(axis.value.x, 0, axis.value.y);

        if (wasdLookModifierDown) {
          SetLookMethod(LookMethod.WASD);
          Look((Vector2)axis.value, true, false);
        }
        else {
          // The WASD look flag is dropped as soon as Ctrl is released mid-hold.
          ClearLookMethod(LookMethod.WASD);
          Move(vec, true, true, false, false);
        }
      }
    }

    /// <summary>
    /// Same mapping as WASD, but it never forces presence and never turns into looking.
    /// </summary>
    void OnGamepadJoystick1Input(Axis3InputEvent axis) {
      switch (axis.action) {
        case InputEvent.Action.Down:
          joystick1AxisDown = true;
          break;
        case InputEvent.Action.Up:
        case InputEvent.Action.Empty:
          joystick1AxisDown = false;
          break;
      }

      if (joystick1AxisDown && Time.time - lastJoystick1AxisTime >= minUpdatePeriod) {
        lastJoystick1AxisTime = Time.time;

        if (axis.value.z != 0) {
          var move = new Vector3(0, axis.value.z, 0);
          Move(move, false, false, true, true);
        }

        if (axis.value.x != 0 || axis.value.y != 0) {
          var vec = new Vector3(axis.value.x, 0, axis.value.y);
          Move(vec, false, true, false, false);
        }
      }
    }

    /// <summary>
    /// The right stick only looks, and it never forces presence.
    /// </summary>
    void OnGamepadJoystick2Input(Axis2InputEvent axis) {
      switch (axis.action) {
        case InputEvent.Action.Down:
          joystick2AxisDown = true;
          break;
        case InputEvent.Action.Up:
        case InputEvent.Action.Empty:
          joystick2AxisDown = false;
          break;
      }

      if (joystick2AxisDown && Time.time - lastJoystick2AxisTime >= minUpdatePeriod) {
        lastJoystick2AxisTime = Time.time;
        Look(axis.value, false, false);
      }
    }

    /// <summary>
    /// Arrows always look; their look flag follows the key state rather than the throttled updates.
    /// </summary>
    void OnArrowAxisInput(Axis2InputEvent axis) {
      switch (axis.action) {
        case InputEvent.Action.Down:
          arrowAxisDown = true;
          SetLookMethod(LookMethod.Arrows);
          break;
        case InputEvent.Action.Up:
        case InputEvent.Action.Empty:
          arrowAxisDown = false;
          ClearLookMethod(LookMethod.Arrows);
          break;
      }

      if (arrowAxisDown && Time.time - lastArrowAxisTime >= minUpdatePeriod) {
        lastArrowAxisTime = Time.time;
        var vec = axis.value;
        Look(vec, true, false);
      }
    }

    /// <summary>
    /// Look methods are bit flags, so several sources can be active at once; the event fires only
    /// on the first one.
    /// </summary>
    void SetLookMethod(LookMethod lookMethod) {
      if (lookMethods == LookMethod.None && lookMethod != LookMethod.None) {
        OnLookInitiated?.Invoke();
      }

      lookMethods |= lookMethod;
    }

    void ClearLookMethod(LookMethod lookMethod) {
      lookMethods &= ~lookMethod;
    }

    /// <summary>
    /// Mouse motion is throttled, then either looks (with clamped deltas), drags, or clears the
    /// mouse look flag, depending on the button-chosen action.
    /// </summary>
    void OnMouseAxisInput(Axis2InputEvent axis) {
      if (Time.time - lastMouseAxisTime >= minUpdatePeriod) {
        lastMouseAxisTime = Time.time;
        activeMouseMoveAction = mouseMoveAction;

        switch (mouseMoveAction) {
          case MouseMoveAction.Looking: {
            SetLookMethod(LookMethod.Mouse);
            var vec = axis.value;
            vec.x = Mathf.Clamp(vec.x, -maxMouseSpeed, maxMouseSpeed);
            vec.y = Mathf.Clamp(vec.y, -maxMouseSpeed, maxMouseSpeed);
            Look(vec, true, true);
            break;
          }
          case MouseMoveAction.Moving: {
            ClearLookMethod(LookMethod.Mouse);
            UpdateDragging();
            break;
          }
          default: {
            ClearLookMethod(LookMethod.Mouse);
            break;
          }
        }
      }
    }

    /// <summary>
    /// Central input dispatcher: it updates modifier masks from key presses, handles R, starts and
    /// stops mouse actions from buttons, then routes axis events unless presenting.
    /// </summary>
    private void OnKeyboardInput(InputEvent e) {
      if (!acceptInputEvents)
        return;

      var key = e.GetKey();

      if (key == InputKey.KEYBOARD) {
        if (e is KeyboardInputEvent keyPress && e.action == InputEvent.Action.Down) {
          switch (keyPress.keycode) {
            case KeyCode.LeftControl: {
              leftModifiersDown |= ModifierMask.Ctrl;
              break;
            }
            case KeyCode.RightControl: {
              rightModifiersDown |= ModifierMask.Ctrl;
              break;
            }
            case KeyCode.LeftAlt: {
              leftModifiersDown |= ModifierMask.Alt;
              break;
            }
            case KeyCode.RightAlt: {
              rightModifiersDown |= ModifierMask.Alt;
              break;
            }
            case KeyCode.LeftShift: {
              leftModifiersDown |= ModifierMask.Shift;
              break;
            }
            case KeyCode.RightShift: {
              rightModifiersDown |= ModifierMask.Shift;
              break;
            }
            case KeyCode.R: {
              TryReturnAction();
              break;
            }
            default:
              break;
          }
        }
        else if (e is KeyboardInputEvent keyUpPress && e.action == InputEvent.Action.Up) {
          switch (keyUpPress.keycode) {
            case KeyCode.LeftControl: {
              leftModifiersDown &= ~ModifierMask.Ctrl;
              break;
            }
            case KeyCode.RightControl: {
              rightModifiersDown &= ~ModifierMask.Ctrl;
              break;
            }
            case KeyCode.LeftAlt: {
              leftModifiersDown &= ~ModifierMask.Alt;
              break;
            }
            case KeyCode.RightAlt: {
              rightModifiersDown &= ~ModifierMask.Alt;
              break;
            }
            case KeyCode.LeftShift: {
              leftModifiersDown &= ~ModifierMask.Shift;
              break;
            }
            case KeyCode.RightShift: {
              rightModifiersDown &= ~ModifierMask.Shift;
              break;
            }
          }
        }
      }
      var ctrl = (modifiersDown & ModifierMask.Ctrl) == ModifierMask.Ctrl;

      // Left button: Ctrl plus press starts a drag if StartDragging succeeds, and a plain press
      // starts looking. Either only starts when no action is active and the mouse is over the
      // view.
      if (key == InputKey.MOUSE_0) {
        if (e.action == InputEvent.Action.Down) {
          if (mouseInView && mouseMoveAction == MouseMoveAction.None) {
            if (ctrl) {
              if (StartDragging()) {
                StartMouseMoveAction(MouseMoveAction.Moving, key);
              }
            }
            else {
              StartMouseMoveAction(MouseMoveAction.Looking, key);
            }
          }
        }
        else if (e.action == InputEvent.Action.Up && mouseMoveActionInitiator == key) {
          StopMouseMoveAction();
        }
      }
      if (key == InputKey.MOUSE_1) {
        if (e.action == InputEvent.Action.Down) {
          // Right button drags only when no modifier at all is held.
          if (mouseInView && mouseMoveAction == MouseMoveAction.None && modifiersDown == ModifierMask.Empty) {
            if (StartDragging()) {
              StartMouseMoveAction(MouseMoveAction.Moving, key);
            }
          }
        }
        else if (e.action == InputEvent.Action.Up && mouseMoveAction != MouseMoveAction.None && mouseMoveActionInitiator == key) {
          StopMouseMoveAction();
        }
      }

      // Modifiers and mouse buttons are still tracked while presenting, but the bumper and every
      // axis event are ignored.
      if (PresentationMode.presenting) {
        return;
      }
      
      else if (key == InputKey.UNITY && ((UnityInputEvent)e).keyType == KeyboardInputController.UnityKeyType.RightBumper) {
        if (e.action == InputEvent.Action.Down) {
          leftModifiersDown |= ModifierMask.Shift;
        }
        else if (e.action == InputEvent.Action.Up) {
          leftModifiersDown &= ~ModifierMask.Shift;
        }
      }
      else if (key == InputKey.KEYBOARD_AXIS3) {
        OnWASDAxisInput((Axis3InputEvent)e);
      }
      else if (key == InputKey.JOYSTICK1_AXIS3) {
        OnGamepadJoystick1Input((Axis3InputEvent)e);
      }
      else if (key == InputKey.JOYSTICK2_AXIS2) {
        OnGamepadJoystick2Input((Axis2InputEvent)e);
      }
      else if (key == InputKey.MOUSE_AXIS) {
        OnMouseAxisInput((Axis2InputEvent)e);
      }
      else if (key == InputKey.KEYBOARD_AXIS2) {
        OnArrowAxisInput((Axis2InputEvent)e);
      }
    }

    /// <summary>
    /// Wraps by a single 360 step and then clamps, so -370 becomes -10 before the clamp.
    /// </summary>
    private static float ClampAngle(float angle, float min, float max) {
      if (angle < -360)
        angle += 360;
      if (angle > 360)
        angle -= 360;

      return Mathf.Clamp(angle, min, max);
    }

    /// <summary>
    /// Turns an input vector into a displacement added to targetPos. Each component is squared with
    /// its sign kept, scaled by speed, by 10 outside the workshop, by 0.01 and by the height
    /// modifier. For example, forward 1 at walk 0.5 in the workshop with a modifier of 1 gives
    /// 0.005 per event.
    /// </summary>
    private void Move(Vector3 force, bool canForcePresence, bool moveOnGroundPlane, bool panningMode, bool worldSpace) {
      if (player == null)
        return;

      if (player.room == null)
        return;

      // While stopped, a strong enough input requests Desktop presence.
      if (!running & canForcePresence && force.magnitude > 0.2f) {
        SetPresence();
      }

      if (!moveOnGroundPlane) {
        Vector3 v = new Vector3(
          force.x * Mathf.Abs(force.x) * moveSpeed, 
          force.y * Mathf.Abs(force.y) * verticalSpeed, 
          force.z * Mathf.Abs(force.z) * moveSpeed);

        if (!player.room.inWorkshop) {
          v *= immersiveSpeedMod;
        }

        if (worldSpace) {
          velocity = v * 0.01f * currentHeightSpeedMod;
        }
        else {
          velocity = transform.TransformDirection(v * 0.01f * currentHeightSpeedMod);
        }
      }
      else {
        var forward = transform.forward;
        forward.y = 0;

        // The reference keeps only the head's yaw, so ground-plane motion stays horizontal
        // whatever the pitch.
        referenceTransform.eulerAngles = transform.eulerAngles;
        referenceTransform.eulerAngles = new Vector3(0, referenceTransform.eulerAngles.y, 0);

        if (!panningMode) {
          Vector3 v = new Vector3(
            force.x * Mathf.Abs(force.x) * moveSpeed,
            force.y * Mathf.Abs(force.y) * verticalSpeed,
            force.z * Mathf.Abs(force.z) * moveSpeed);

          if (!player.room.inWorkshop) {
            v *= immersiveSpeedMod;
          }

          Vector3 local;
          if (worldSpace) {
            local = v * 0.01f * currentHeightSpeedMod;
          }
          else {
            local = referenceTransform.TransformDirection(v * 0.01f * currentHeightSpeedMod);
          }

          // Vertical motion is removed after transforming, so ground-plane movement never changes
          // height.
          local.y = 0;
          velocity = local;
        }
        else {
          // Panning uses x and y only, both scaled by moveSpeed, and drops z.
          var v = new Vector3(
            force.x * Mathf.Abs(force.x) * moveSpeed,
            force.y * Mathf.Abs(force.y) * moveSpeed,
            0);

          if (!player.room.inWorkshop) {
            v *= immersiveSpeedMod;
          }
          if (worldSpace) {
            velocity = v * 0.01f * currentHeightSpeedMod;
          }
          else {
            velocity = transform.TransformDirection(v * 0.01f * currentHeightSpeedMod);
          }
        }
      }

      // Any Move brings back legacy smoothing after a drag had set it to None.
      smoothingMode = SmoothingMode.Legacy;
      targetPos += velocity;
    }

    /// <summary>
    /// Adds input to the accumulated pitch and yaw and rebuilds targetRot; LateUpdate does the
    /// actual turning.
    /// </summary>
    private void Look(Vector2 deltaParam, bool canForcePresence, bool mouseLook) {
      looking = true;

      if (!running & canForcePresence && deltaParam.magnitude > 1) {
        SetPresence();
      }

      // Mouse input is linear unless the squared-input config is on; held inputs are always
      // squared, for example 1.5 mouse units adds 1.5 degrees with the default gain.
      var lookSpd = mouseLook ? mouseLookSpeed : lookSpeed;

      if (!mouseLook || configSquaredInput.Value) {
        rotY += deltaParam.x * Mathf.Abs(deltaParam.x) * lookSpd * heldLookMod;
        // The sign is flipped so that pushing up gives a negative pitch, which tilts the head
        // upward in Unity.
        rotX += -deltaParam.y * Mathf.Abs(deltaParam.y) * lookSpd * heldLookMod * flipYMod;
      }
      else {
        rotY += deltaParam.x * lookSpd * heldLookMod;
        rotX += -deltaParam.y * lookSpd * heldLookMod * flipYMod;
      }

      rotX = Mathf.Clamp(rotX, -verticalAngleClamp, verticalAngleClamp);

      // Roll is always zero.
      targetRot = new Vector3(rotX, rotY, 0);
    }

    private void SetPresence() {
      WildspaceController.presence = PlayerController.Presence.Desktop;
    }

    void OnApplicationFocus(bool focus) {
      // clear modifiers when leaving app to reduce chances of stuck keys
      if (!focus) {
        leftModifiersDown &= ~(ModifierMask.Ctrl | ModifierMask.Alt | ModifierMask.Shift);
        rightModifiersDown &= ~(ModifierMask.Ctrl | ModifierMask.Alt | ModifierMask.Shift);
      }
    }

    /// <summary>
    /// Clears held axis flags, look methods and any mouse action, but not the modifier keys.
    /// </summary>
    public void Cancel() {
      StopMouseMoveAction();
      wasdAxisDown = false;
      joystick1AxisDown = false;
      joystick2AxisDown = false;
      arrowAxisDown = false;
      lookMethods = LookMethod.None;
    }

    /// <summary>
    /// No eye transforms are available on desktop, so it returns identity with false.
    /// </summary>
    bool ITrackedDevice.TryGetHeadRelativeEyeTransforms(out TR leftEyeTransform, out TR rightEyeTransform) {
      leftEyeTransform = rightEyeTransform = TR.identity;
      return false;
    }
  }
}
