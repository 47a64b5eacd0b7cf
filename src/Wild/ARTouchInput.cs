/*
 * Turns TouchKit gesture recognizers into input events for the AR player. GenericTouchInput and
 * its subclasses each wrap one recognizer and carry the gesture type, live touch count and an
 * action. TouchscreenInputController builds one of each once a main camera exists, and each
 * recognizer callback updates that same object's action and sends it on "ws_inputT_1".
 * TouchStateToAction reads the object's previous action, so state carries across the events of one
 * gesture, and WPanRecognizer adds a tracked-touch count to the base pan recognizer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Wild {

/// <summary>
/// Base message for one recognized touch gesture; each subclass supplies abstractGesture from its
/// own recognizer field.
/// </summary>
public class GenericTouchInput : InputEvent {
    public TouchGesture gestureType;
    public int numberOfTouches;

    virtual public TKAbstractGestureRecognizer abstractGesture{
        get;
    }

    public GenericTouchInput(TouchGesture type):base(InputEvent.Type.Touch, InputEvent.Source.Touchscreen, InputEvent.Action.Empty){
        this.gestureType = type;
    }

    /// <summary>
    /// Raycasts the EventSystem at the gesture's current touch point and returns true when any hit
    /// is on layer 5, Unity's built-in UI layer. When no hit matches, Find yields a default result
    /// whose gameObject is null, which gives false.
    /// </summary>
    public bool TouchOverUI(){
        Vector2 pos = abstractGesture.touchLocation();
        PointerEventData pointer = new PointerEventData(EventSystem.current);
        pointer.position = pos;

        List<RaycastResult> raycastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(pointer, raycastResults);

        if (raycastResults.Count > 0)
        {
            var targetObj = raycastResults.Find( obj => obj.gameObject.layer == 5).gameObject;
            if(targetObj != null){
                return true;
            }
            return false;
        }
        return false;
    }
}

public class TouchpadInput : GenericTouchInput{
    /// <summary>
    /// The recognition area covers the whole screen at the size it has when the object is built.
    /// </summary>
    public TKTouchPadRecognizer gesture = new TKTouchPadRecognizer( new TKRect(0, 0, Screen.width, Screen.height) );
    public override TKAbstractGestureRecognizer abstractGesture{
        get{ return gesture;}
    }

    public TouchpadInput():base(TouchGesture.Touch){}
}

public class TapInput : GenericTouchInput{
    public TKTapRecognizer gesture = new TKTapRecognizer(0.5f, 1f);
    public override TKAbstractGestureRecognizer abstractGesture{
        get{ return gesture;}
    }
    
    public TapInput():base(TouchGesture.Tap){}
}

public class PanInput : GenericTouchInput{
    public WPanRecognizer gesture = new WPanRecognizer();
    public override TKAbstractGestureRecognizer abstractGesture{
        get{ return gesture;}
    }
    public PanInput():base(TouchGesture.Pan){}
}

public class PinchInput : GenericTouchInput{
    public TKPinchRecognizer gesture = new TKPinchRecognizer();
    public override TKAbstractGestureRecognizer abstractGesture{
        get{ return gesture;}
    }
    public PinchInput():base(TouchGesture.Pinch){}
}

public class RotateInput : GenericTouchInput{
    public TKRotationRecognizer gesture = new TKRotationRecognizer();
    public override TKAbstractGestureRecognizer abstractGesture{
        get{ return gesture;}
    }
    public RotateInput():base(TouchGesture.Rotate){}
}


public class TouchscreenInputController : WildspaceComponent
{
    

    TouchpadInput touchGesture;

    TapInput doubleTapGesture;
    PanInput panGesture;
    PinchInput pinchGesture;
    RotateInput rotateGesture;

    const int pixelMargin = 20;

    Vector2 initialTouchPosition;
    Vector2 touchOffset;

    float currentPinchDistance, initialPinchDistance;

    /// <summary>
    /// Waits one frame at a time until Camera.main exists, then registers the recognizers.
    /// </summary>
    System.Collections.IEnumerator InitCoroutine()
    {
        while (!Camera.main)
        {
            yield return null;
        }
        Init();
    }

    /// <summary>
    /// Registers five recognizers with TouchKit. Recognized callbacks send the action derived from
    /// the recognizer state, completion callbacks force Up, and the double tap sends only Down.
    /// </summary>
    void Init()
    {
        touchGesture = new TouchpadInput();
        touchGesture.gesture.zIndex = 1;
        this.touchGesture.gesture.gestureRecognizedEvent += (TKTouchPadRecognizer e) => { CaptureEvent(this.touchGesture); };
        this.touchGesture.gesture.gestureCompleteEvent += (e) => { CaptureEvent(this.touchGesture, InputEvent.Action.Up); };
        TouchKit.addGestureRecognizer(touchGesture.gesture);

        doubleTapGesture = new TapInput();
        doubleTapGesture.gesture.numberOfTapsRequired = 2;
        this.doubleTapGesture.gesture.gestureRecognizedEvent += (TKTapRecognizer e) => { CaptureEvent(this.doubleTapGesture, InputEvent.Action.Down); };
        TouchKit.addGestureRecognizer(doubleTapGesture.gesture);

        panGesture = new PanInput();
        panGesture.gesture.minimumDistanceToRecognize = 0.75f;
        panGesture.gesture.minimumNumberOfTouches = 1;
        // Pans may use one to three fingers; ARPlayerController acts only on the one-finger case.
        panGesture.gesture.maximumNumberOfTouches = 3;
        this.panGesture.gesture.gestureRecognizedEvent += (TKPanRecognizer e) => { CaptureEvent(this.panGesture); };
        this.panGesture.gesture.gestureCompleteEvent += (e) => { CaptureEvent(this.panGesture, InputEvent.Action.Up); };
        TouchKit.addGestureRecognizer(panGesture.gesture);

        pinchGesture = new PinchInput();
        pinchGesture.gesture.minimumScaleDistanceToRecognize = 1.5f;
        this.pinchGesture.gesture.gestureRecognizedEvent += (TKPinchRecognizer e) => { CaptureEvent(this.pinchGesture); };
        this.pinchGesture.gesture.gestureCompleteEvent += (e) => { CaptureEvent(this.pinchGesture, InputEvent.Action.Up); };
        TouchKit.addGestureRecognizer(pinchGesture.gesture);

        rotateGesture = new RotateInput();
        rotateGesture.gesture.minimumRotationToRecognize = 17f;
        this.rotateGesture.gesture.gestureRecognizedEvent += (TKRotationRecognizer e) => { CaptureEvent(this.rotateGesture); };
        this.rotateGesture.gesture.gestureCompleteEvent += (e) => { CaptureEvent(this.rotateGesture, InputEvent.Action.Up); };
        TouchKit.addGestureRecognizer(rotateGesture.gesture);
        
    }

    /// <summary>
    /// Initializes at once when a main camera is ready, otherwise defers to InitCoroutine.
    /// </summary>
    void Awake()
    {
        if (Camera.main)
        {
            Init();
            return;
        }

        StartCoroutine(InitCoroutine());
    }

    void OnDestroy()
    {
        // touchGesture is still null when Init never ran, so there is nothing to unregister.
        if (touchGesture == null)
        {
            return;
        }
        TouchKit.removeGestureRecognizer(touchGesture.gesture);
        TouchKit.removeGestureRecognizer(doubleTapGesture.gesture);
        TouchKit.removeGestureRecognizer(panGesture.gesture);
        TouchKit.removeGestureRecognizer(pinchGesture.gesture);
        TouchKit.removeGestureRecognizer(rotateGesture.gesture);
    }

    void CaptureEvent(GenericTouchInput gesture, InputEvent.Action action = InputEvent.Action.Empty){
        GenericTouchEvent( gesture , action );
    }
    void GenericTouchEvent(GenericTouchInput e, InputEvent.Action action = InputEvent.Action.Empty){
        // The touch count is read from Unity's Input at send time, not from the recognizer.
        e.numberOfTouches = Input.touchCount;
        // An explicit action wins. Otherwise the state is mapped using the object's last action,
        // because the same object is reused for every event of its gesture.
        e.action = action == InputEvent.Action.Empty ? TouchStateToAction(e.action, e.abstractGesture.state) : action;
        SendInputUpdate(e);
    }

    InputEvent.Action TouchStateToAction(InputEvent.Action previousAction, TKGestureRecognizerState state){
        switch(state){
            case TKGestureRecognizerState.Began:
            case TKGestureRecognizerState.Recognized:
                return InputEvent.Action.Down;
            // Continued recognition becomes HeldDown only after a Down or HeldDown. For example,
            // Began gives Down, the next still-recognizing event gives HeldDown, and the
            // completion callback sends Up; a still-recognizing event after that Up gives Down
            // again.
            case TKGestureRecognizerState.RecognizedAndStillRecognizing:
                if(previousAction == InputEvent.Action.HeldDown || previousAction == InputEvent.Action.Down){
                    return InputEvent.Action.HeldDown;
                }else{
                    return InputEvent.Action.Down;
                }
            case TKGestureRecognizerState.FailedOrEnded:
                return InputEvent.Action.Up;
            case TKGestureRecognizerState.Possible:
            default:
                return InputEvent.Action.Empty;
        }
    }

    void SendInputUpdate(GenericTouchInput e){
        // Concatenation gives "ws_inputT_1", matching ARPlayerController.InputRoute + 1.
        port.msg.Send<GenericTouchInput>("ws_inputT_" + 1, e);
    }
}

public class WPanRecognizer : TKPanRecognizer{
    /// <summary>
    /// minPanDistanceCm defaults to 0.5 and is passed straight to TKPanRecognizer.
    /// </summary>
    public WPanRecognizer(float minPanDistanceCm = 0.5f):base(minPanDistanceCm){}

    /// <summary>
    /// Number of touches the base recognizer is currently tracking; ARPlayerController reads it to
    /// tell one-finger pans from multi-finger ones.
    /// </summary>
    public int touchCount {
        get {
            return this._trackingTouches.Count;
        }
    }
}

}
