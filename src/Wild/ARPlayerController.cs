/*
 * Drives an AR player on an ARKit device: touch gestures arriving on the "ws_inputT_1" route
 * place, scale, pan and yaw-rotate the current room, and a calibration step lets a floor tap set
 * the space's origin. The ARMode, broadcast and received on "ws_Ar_Mode", decides how touches are
 * read: Calibrate accepts one floor tap, and Edit accepts tap, pinch, pan and rotate.
 * GetTouchWorldPosition projects screen points into the world against a floor plane built in
 * OnSpaceReady. The scaling, panning and rotating flags stop those gestures from acting together
 * until ResetTouchInput clears them.
 */
using System.Collections.Generic;
using UnityEngine;
using Wild;
using Port;
using static Port.Msg.Router;
//using Port.Data;
using static Wild.VR;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.XR.iOS;

namespace Wild {
public partial class ARPlayerController : PlayerController {

    /// <summary>
    /// Starts in Calibrate; OnARModeChange overwrites it whenever a mode is sent on "ws_Ar_Mode",
    /// including the sends made by this class itself.
    /// </summary>
    ARMode mode = ARMode.Calibrate;
    /// <summary>
    /// Set once StartCalibration has replaced the camera's culling mask, so StopCalibration
    /// restores previousCameraMask only after it was actually saved.
    /// </summary>
    bool didStartCalibration;

    /// <summary>
    /// -1 sets every bit, i.e. all layers; later holds the camera mask from before calibration.
    /// </summary>
    LayerMask previousCameraMask = -1;

    Vector2 startTouchPos;
    /// <summary>
    /// Floor point chosen during calibration; Vector3.zero doubles as "not calibrated yet" in
    /// OnSpaceReady.
    /// </summary>
    Vector3 lastOriginPoint = Vector3.zero;

    int currentNumberOfFingers = 0;
    /// <summary>
    /// Room scale when the current pinch began; a value near zero means no pinch is anchored yet,
    /// so the next ScaleSpace call only records the pivot.
    /// </summary>
    float startTouchScale = 0;
    Vector3 scaleOriginInWorld;
    /// <summary>
    /// World point grabbed by the current pan; Vector3.zero means no anchor has been taken yet.
    /// </summary>
    Vector3 lastTouchInWorld;

    bool scaling = false;
    bool panning = false;
    bool rotating = false;

    /// <summary>
    /// When set, vertical drags keep projecting onto retainedPlane instead of building a new plane
    /// on each event.
    /// </summary>
    bool useRetainedPlane = false;
    Plane retainedPlane;

    /// <summary>
    /// Horizontal plane through the space origin, rebuilt in OnSpaceReady and used for ordinary
    /// touch projection.
    /// </summary>
    Plane defaultFloorPlane;
    
    /// <summary>
    /// Fetched from the ARKit plugin on every access rather than cached.
    /// </summary>
    UnityARSessionNativeInterface arSession{
        get{
            return UnityARSessionNativeInterface.GetARSessionNativeInterface ();
        }
    }

    Channel<bool> presentationStateChannel;

    /// <summary>
    /// Appending 1 gives "ws_inputT_1", the route TouchscreenInputController sends on.
    /// </summary>
    public override string InputRoute{ get { return "ws_inputT_"; } }

    ARPointCloudController pointCloud;

    override public void Init(){
        base.Init();

        // No stereo target, so the camera renders a single view to the phone screen.
        head.vrCamera.stereoTargetEye = StereoTargetEyeMask.None;
        pointCloud = GetComponent<ARPointCloudController>();
        pointCloud.Init(this);

        presentationStateChannel = port.msg.GetChannel<bool> ("ws_PresentationActive");

        // Each subscription made here is removed in OnDestroy with the same route and handler.
        UnityARSessionNativeInterface.ARSessionTrackingChangedEvent += ARTrackingChanged;
        port.msg.Add<ARMode>("ws_Ar_Mode", OnARModeChange);
        port.msg.Add<GenericTouchInput>(InputRoute + 1, OnTouchInput);
        port.msg.Add<Content>("_spaceready", OnSpaceReady);
        SetPresence(WildspaceController.presence);
    }

    protected override void OnDestroy () {
        base.OnDestroy ();
        UnityARSessionNativeInterface.ARSessionTrackingChangedEvent -= ARTrackingChanged;
        port.msg.Remove<ARMode>("ws_Ar_Mode", OnARModeChange);
        port.msg.Remove<GenericTouchInput>(InputRoute + 1, OnTouchInput);
        port.msg.Remove<Content>("_spaceready", OnSpaceReady);
    }

    /// <summary>
    /// Moves the point-cloud particles under the new room and moves the presentation-state
    /// subscription from the old primary room to the new one, so only one room's changes reach
    /// OnPresentationStateChanged.
    /// </summary>
    protected override void SwitchToRoom(RoomController newRoom){
        base.SwitchToRoom(newRoom);

        if(newRoom != null){
            pointCloud.SetParent(newRoom.transform);
        }

        if(primaryRoom){
            primaryRoom.space.OnPresentationStateChanged -= OnPresentationStateChanged;
        }
        if(newRoom){
            newRoom.space.OnPresentationStateChanged += OnPresentationStateChanged;
        }
    }


    /// <summary>
    /// Relays the state on "ws_PresentationActive". When a presentation starts, an unfinished
    /// calibration ends with the origin at world zero, and the mode is then forced to Run, which
    /// OnTouchInput has no case for, so touches are ignored.
    /// </summary>
    void OnPresentationStateChanged(bool presentationActive){
        presentationStateChannel.Send(presentationActive);
        if(presentationActive){
            if(mode == ARMode.Calibrate){
                StopCalibration(Vector3.zero, Quaternion.identity);
            }
            port.msg.Send<ARMode>("ws_Ar_Mode", ARMode.Run);
        }
    }

    void ARTrackingChanged(UnityARCamera camera){
        Debug.Log("New Tracking State: " + camera.trackingState);
    }

    protected override void SelectDefaultTool(){
        toolManager.SelectTool(Tool.Type.AR, VR.DeviceType.Head);
    }

    override protected void OnNewPoses(DevicesEvent ev){
        UpdateSr("H", headSr, ev.head);
        UpdateSr("H1", hand1Sr, ev.hand1);
        UpdateSr("H2", hand2Sr, ev.hand2);
        head.SetDevice(ev.head);
        hands.hand1.SetDevice(ev.hand1);
        hands.hand2.SetDevice(ev.hand2);
    }

    public void OnTouchInput(GenericTouchInput e){
        // Touches are ignored entirely while the main menu covers the screen.
        if (ScreenUI.mainMenuOverlayed) {
            return;
        }
        switch (mode) {
            case ARMode.Calibrate:
                // Only a fresh touch-down that is not over UI picks the calibration point.
                if (e.gestureType == TouchGesture.Touch && e.action == InputEvent.Action.Down && e.gestureType == TouchGesture.Touch && !e.TouchOverUI()) {
                    SelectCalibrationPoint (e.abstractGesture.startTouchLocation());
                }
                break;
            case ARMode.Edit:
                // A lift with at most one finger left ends every gesture and clears its state, so
                // the next gesture starts from scratch.
                if (e.action == InputEvent.Action.Up && e.numberOfTouches <= 1) {
                    ResetTouchInput ();
                    break;
                } else if (e.gestureType == TouchGesture.Pan && e.TouchOverUI ()) {
                    break;
                }

                if(e.gestureType == TouchGesture.Tap){
                    TapInput gesture = (TapInput)e;
                    // A double tap puts the room back at its calibrated placement at scale 1,
                    // unless a rotation or pinch is underway.
                    if(gesture.action == InputEvent.Action.Down && !rotating && !scaling){
                        ResetSpacePos ();
                    }
                }else if(e.gestureType == TouchGesture.Pinch){
                    PinchInput gesture = (PinchInput)e;
                    // deltaScale is negated before scaling; Up or an ongoing rotation clears the
                    // scaling flag instead.
                    if(gesture.action != InputEvent.Action.Up && !rotating){
                        ScaleSpace(e.abstractGesture.touchLocation(), -gesture.gesture.deltaScale);
                    }else{
                        scaling = false;
                    }
                }else if(e.gestureType == TouchGesture.Pan){
                    PanInput gesture = (PanInput)e;
                    if(gesture.action == InputEvent.Action.Down ){
                        panning = true;
                    }
                    // Panning needs exactly one finger and no rotation or pinch in progress;
                    // anything else drops the pan anchor so the next pan grabs afresh.
                    if(panning && gesture.action != InputEvent.Action.Up && !rotating && !scaling && gesture.gesture.touchCount == 1){
                        PanSpace(e.abstractGesture.touchLocation(), gesture.gesture.deltaTranslation, gesture.gesture.touchCount);
                    }else{
                        currentNumberOfFingers = 0;
                        lastTouchInWorld = Vector3.zero;
                        panning = false;
                    }
                }else if(e.gestureType == TouchGesture.Rotate){
                    RotateInput gesture = (RotateInput)e;
                    // Rotation is skipped while a pinch is scaling.
                    if(gesture.action != InputEvent.Action.Up && !scaling){
                        RotateSpace(gesture.abstractGesture.touchLocation(), gesture.gesture.deltaRotation);
                    }else{
                        rotating = false;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Called on lift in Edit mode. Clearing startTouchScale makes the next pinch re-anchor its
    /// pivot, and clearing useRetainedPlane makes vertical drags pick a fresh plane.
    /// </summary>
    void ResetTouchInput(){
        startTouchScale = 0;
        currentNumberOfFingers = 0;
        lastTouchInWorld = Vector3.zero;
        useRetainedPlane = false;
        panning = scaling = rotating = false;
    }

    /// <summary>
    /// Teleports the room to world zero and resets its scale to 1. It then offsets the room by the
    /// space origin minus the calibrated point, the same placement StopCalibration applies.
    /// </summary>
    void ResetSpacePos () {
        Teleport(Vector3.zero);
        Scale(1f);
        Teleport(room.space.spaceTransform.position - lastOriginPoint);
    }

    /*
     * Scale relative to the tap point. The tap point should stay the same before and after the scale
     */
    void ScaleSpace(Vector2 touchPosition, float distance){
        // The first pinch event only records the starting scale and the world pivot under the
        // fingers; later events scale around that same pivot.
        if ( Mathf.Abs( startTouchScale ) < Mathf.Epsilon ) {
            TouchSpaceResult result = GetTouchWorldPosition(touchPosition);
            if(!result.foundResult){
                return;
            }
            scaling = true;
            startTouchScale = room.localScale;
            scaleOriginInWorld = result.worldPosition;
        } else {
            // The pinch delta is multiplied by 10 and the result clamped to 1..100; e.g.
            // localScale 2 with distance -0.05 gives 2 - 0.5 = 1.5.
            float newScale = room.localScale + distance * 10f;
            newScale = Mathf.Clamp (newScale, 1f, 100f);
            Scale (newScale, scaleOriginInWorld);
        }     
    }

    /*
     * Pan works 1:1 with where we are touching in the world, so you are literally grabbing the space and moving it
     */
    void PanSpace(Vector2 touchPosition, Vector2 touchTranslation, int numberOfFingers){
        // Projects onto the floor plane, or onto a camera-facing vertical plane when more than one
        // finger is down; the one-finger caller always takes the floor path.
        TouchSpaceResult result = GetTouchWorldPosition(touchPosition, false, numberOfFingers > 1);
        if(!result.foundResult){
            return;
        }
        panning = true;
        // A new anchor is taken on the first event of a pan or when the finger count changes.
        if(lastTouchInWorld == Vector3.zero || numberOfFingers != currentNumberOfFingers){
            lastTouchInWorld = result.worldPosition;
        }
        currentNumberOfFingers = numberOfFingers;

        // offset compares the anchor with where the finger now hits; e.g. anchor (1,0,2) and hit
        // (1.5,0,2) give offset (-0.5,0,0).
        Vector3 offset = lastTouchInWorld-result.worldPosition;

        room.Move(offset);

        // Current hit plus offset equals the old anchor, so the anchor stays fixed for the whole
        // pan and each Move is measured from it.
        lastTouchInWorld = result.worldPosition + offset;
    }

    void RotateSpace(Vector2 touchPosition, float rotationDelta){
        TouchSpaceResult result = GetTouchWorldPosition(touchPosition);
        if(!result.foundResult){
            return;
        }
        rotating = true;
        //minus the rotation since anticlockwise is negative
        Quaternion spaceRotation = Quaternion.Euler(0, -rotationDelta, 0);

        // Appends the yaw to the room's local rotation and reapplies the current scale with the
        // touched world point as pivot, so the room turns about the point under the finger.
        Quaternion newRotation = room.transform.localRotation * spaceRotation;
        room.SetScale(room.localScale, result.worldPosition, newRotation, true);
    }

    /*
     *  collideWithObjects is so you can rotate on top of the cube rather than on the ground
     *  vertical means that we are dragging the object up and down, so we want to maintain our relative world position (e.g. don't change where it is relatively in the world)
     */
    TouchSpaceResult GetTouchWorldPosition(Vector2 screenPoint, bool collideWithObjects = false, bool vertical = false){
        // Object mode casts along the head's forward direction, not from the screen point, and
        // only against the layer found for this space, up to 1000 units.
        if(collideWithObjects){
            RaycastHit hit;
            int layer;
            LayerManager.Find(room.spaceId, out layer);
            LayerMask mask = 1 << layer;

            if (Physics.Raycast (head.transform.position, head.transform.forward, out hit, 1000f, mask))
            {
                return new TouchSpaceResult(true, hit.point);
            }
        }

        float distance = 0.0f;
        Plane plane;
        // A vertical drag first reuses its stored plane. Otherwise it projects the same point onto
        // the floor, builds a camera-facing plane through that hit and keeps it for later events.
        if(vertical && useRetainedPlane){
            plane = retainedPlane;
        }else if(vertical){
            plane = GetVerticalPlane(GetTouchWorldPosition(screenPoint, collideWithObjects));
            retainedPlane = plane;
            useRetainedPlane = true;
        }else{
            plane = defaultFloorPlane;
        }

        Ray ray = head.vrCamera.ScreenPointToRay(screenPoint);

        // If the chosen plane misses because the ray is parallel or points away, a horizontal
        // plane 10 units ahead of the head is tried; that fallback also replaces retainedPlane.
        if ( plane.Raycast (ray, out distance) || GetHorizontalPlane().Raycast(ray, out distance) ){
            return new TouchSpaceResult(true, ray.GetPoint( distance));
        }
        // With no hit, the retained plane is dropped so the next vertical drag builds a new one.
        useRetainedPlane = false;
        return new TouchSpaceResult(false, Vector3.zero);
    }

    Plane GetHorizontalPlane(){
        retainedPlane = new Plane( Vector3.up, head.transform.position + head.transform.forward * 10f );
        return retainedPlane;
    }

    /// <summary>
    /// A missed floor hit falls back to the floor plane itself.
    /// </summary>
    Plane GetVerticalPlane(TouchSpaceResult horizontalResult){
        if(!horizontalResult.foundResult){
            return defaultFloorPlane;
        }
        return new Plane( head.transform.forward, horizontalResult.worldPosition );
    }

    void Teleport(Vector3 worldPos){
        room.TeleportRoom(worldPos, Quaternion.identity, true);
    }

    /// <summary>
    /// Without an explicit pivot, the room scales about its own position.
    /// </summary>
    void Scale(float scaleInSpace){
        Scale(scaleInSpace, room.transform.position);
    }
    void Scale(float scaleInSpace, Vector3 worldOrigin){
        room.SetScale(scaleInSpace, worldOrigin, room.transform.rotation, true);
        // Each scale change is broadcast on "ws_Ar_Scale".
        port.msg.Send<float> ("ws_Ar_Scale", scaleInSpace);
    }

    /// <summary>
    /// Runs when a space finishes loading and rebuilds the floor plane at the space origin. Unless
    /// a presentation is active, it restores a previous calibration and enters Edit, or asks for
    /// Calibrate when no point was chosen or the mode is still Calibrate.
    /// </summary>
    protected void OnSpaceReady(Content content) {
        defaultFloorPlane = new Plane( Vector3.up, room.space.spaceTransform.position);
        if(!primaryRoom.space.PresentationActive){
            if(lastOriginPoint != Vector3.zero && mode != ARMode.Calibrate){
                ResetSpacePos();
                port.msg.Send<ARMode>("ws_Ar_Mode", ARMode.Edit);
            }else{
                port.msg.Send<ARMode>("ws_Ar_Mode", ARMode.Calibrate);
            }
        }

        // Adds the ARKit plugin's ambient component to the space's sun light, checking first so
        // repeated space loads don't stack copies.
        GameObject directionalPrefab = room.space.GetComponent<WorkspaceVC>().sun.sunLight.gameObject;
        if(directionalPrefab.GetComponent<UnityARAmbient>() == null){
            directionalPrefab.AddComponent<UnityARAmbient>();
        }
    }

    void OnARModeChange (ARMode m) {
        Debug.Log("ARMode Changed To: " + m);
        mode = m;
        if (m == ARMode.Calibrate) {
            StartCalibration ();
        }
    }

    /// <summary>
    /// Puts the room at world zero with scale 1 and limits the camera to layer 0 while a floor
    /// point is chosen.
    /// </summary>
    void StartCalibration () {
        Teleport(Vector3.zero);
        Scale(1);
        previousCameraMask = (LayerMask)head.vrCamera.cullingMask;
        head.vrCamera.cullingMask = (1 << 0);
        didStartCalibration = true;
    }

    // The tapped point on the floor becomes the space's origin
    void SelectCalibrationPoint (Vector2 screenPoint) {
        TouchSpaceResult result = GetTouchWorldPosition(screenPoint);
        if (result.foundResult) {
            StopCalibration(result.worldPosition, Quaternion.identity);
        }
    }

    /// <summary>
    /// Stores the origin and restores the culling mask if calibration had replaced it. It then
    /// shifts the room by the space origin minus the chosen point and switches to Edit mode.
    /// </summary>
    void StopCalibration (Vector3 originPosition, Quaternion originRotation) {
        lastOriginPoint = originPosition;
        if (didStartCalibration) {
            head.vrCamera.cullingMask = (int)previousCameraMask;
        }
        Teleport(room.space.spaceTransform.position - lastOriginPoint);
        port.msg.Send<ARMode>("ws_Ar_Mode", ARMode.Edit);
    }

    /// <summary>
    /// Only AR presence is accepted; any other value is logged and ignored.
    /// </summary>
    protected override void OnPresenceUpdated (Presence presence) {
        if (presence != Presence.AR) {
            Debug.LogWarning ("Something is trying to update player presence on an AR device. This call will be ignored");
            return;
        }
        head.SetCameraMode (presence);
    }

    /// <summary>
    /// Result of projecting a screen point; in every failing path shown, worldPosition is
    /// Vector3.zero and foundResult is false.
    /// </summary>
    struct TouchSpaceResult{
        public bool foundResult;
        public Vector3 worldPosition;
        public TouchSpaceResult(bool foundResult, Vector3 worldPosition){
            this.foundResult = foundResult;
            this.worldPosition = worldPosition;
        }
    }
}

}
