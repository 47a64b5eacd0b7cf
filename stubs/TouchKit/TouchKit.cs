// Stand-in for prime31's TouchKit gesture recognizers. TouchKit feeds the registered recognizers from the
// touch screen; there is no touch screen here, so the recognizers stay in the Possible state with no
// touches tracked and their events never fire.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum TKGestureRecognizerState { Possible, Began, FailedOrEnded, RecognizedAndStillRecognizing, Recognized }

public struct TKRect
{
    public float x, y, width, height;
    public TKRect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public class TKTouch
{
    public int fingerId;
    public Vector2 position;
    public Vector2 startPosition;
}

public abstract class TKAbstractGestureRecognizer
{
    protected List<TKTouch> _trackingTouches = new List<TKTouch>();
    public TKGestureRecognizerState state = TKGestureRecognizerState.Possible;
    public uint zIndex;
    public TKRect? boundaryFrame;

    // the centre of the tracked touches
    public Vector2 touchLocation()
    {
        if (_trackingTouches.Count == 0) return Vector2.zero;
        var sum = Vector2.zero;
        foreach (var t in _trackingTouches) sum += t.position;
        return sum / _trackingTouches.Count;
    }

    // the centre of the tracked touches where they began
    public Vector2 startTouchLocation()
    {
        if (_trackingTouches.Count == 0) return Vector2.zero;
        var sum = Vector2.zero;
        foreach (var t in _trackingTouches) sum += t.startPosition;
        return sum / _trackingTouches.Count;
    }
}

public class TKTouchPadRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKTouchPadRecognizer> gestureRecognizedEvent;
    public event Action<TKTouchPadRecognizer> gestureCompleteEvent;
    public TKTouchPadRecognizer(TKRect frame) { boundaryFrame = frame; }
}

public class TKTapRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKTapRecognizer> gestureRecognizedEvent;
    public int numberOfTapsRequired = 1;
    readonly float maxDurationForTapConsideration, maxDeltaMovementForTapConsiderationCm;
    public TKTapRecognizer(float maxDurationForTapConsideration, float maxDeltaMovementForTapConsiderationCm)
    {
        this.maxDurationForTapConsideration = maxDurationForTapConsideration;
        this.maxDeltaMovementForTapConsiderationCm = maxDeltaMovementForTapConsiderationCm;
    }
}

public class TKPanRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKPanRecognizer> gestureRecognizedEvent;
    public event Action<TKPanRecognizer> gestureCompleteEvent;
    public float minimumDistanceToRecognize;
    public int minimumNumberOfTouches = 1;
    public int maximumNumberOfTouches = 2;
    public Vector2 deltaTranslation;
    public TKPanRecognizer(float minPanDistanceCm = 0.5f) { minimumDistanceToRecognize = minPanDistanceCm; }
}

public class TKPinchRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKPinchRecognizer> gestureRecognizedEvent;
    public event Action<TKPinchRecognizer> gestureCompleteEvent;
    public float minimumScaleDistanceToRecognize;
    public float deltaScale;
}

public class TKRotationRecognizer : TKAbstractGestureRecognizer
{
    public event Action<TKRotationRecognizer> gestureRecognizedEvent;
    public event Action<TKRotationRecognizer> gestureCompleteEvent;
    public float minimumRotationToRecognize;
    public float deltaRotation;
}

public class TouchKit
{
    static readonly List<TKAbstractGestureRecognizer> recognizers = new List<TKAbstractGestureRecognizer>();
    public static void addGestureRecognizer(TKAbstractGestureRecognizer recognizer)
    {
        // The list is only kept: unlike TouchKit, this code does not sort recognizers by zIndex
        // when adding them.
        if (!recognizers.Contains(recognizer)) recognizers.Add(recognizer);
    }
    public static void removeGestureRecognizer(TKAbstractGestureRecognizer recognizer)
    {
        recognizers.Remove(recognizer);
    }
}
