/*
 * Lays out a measurement: two end caps at plus and minus half the length, a span between them, a
 * scaled label, and optional reference lines from each end. The properties are write-only. Each
 * setter stores its value and reruns the matching layout step, and the unit and reference setters
 * skip values that have not changed. A reference line object is created from a prefab when its
 * vector becomes non-zero and destroyed when the vector returns to zero. renderersDirty then tells
 * the owner that the child renderers have changed.
 */
using UnityEngine;

using Wild.Utils;
using Wild.Unity;

namespace Wild
{
  public class DistanceContentView : WildspaceComponent
  {
    /// <summary>
    /// Lengths at or below this threshold count as zero, both for hiding the label and in the
    /// static helpers.
    /// </summary>
    private const float LengthEpsilon = 9.536743e-07f;


    [SerializeField] private float visualScale = .1f;

    [SerializeField] private GameObject refLinePrefab;
    [SerializeField] private Transform startCap;
    [SerializeField] private Transform endCap;
    [SerializeField] private Transform span;
    [SerializeField] private Transform label;
    [SerializeField] private TextView labelText;

    // ref is 50 percent of distance diameter
    private const float refScale = .5f;

    private Transform startRefTransform;
    private Transform endRefTransform;

    public bool renderersDirty;

    private float refRadius
    {
      get { return refScale * _displayScale; }
    }

    public float length
    {
      set { UpdateLength(value); }
    }

    public float displayScale
    {
      set { UpdateDisplayScale(value); }
    }

    public Utils.Units.DistanceSystem displayUnit
    {
      set
      {
        if (_displayUnit != value)
        {
          UpdateDisplayUnit(value);
        }
      }
    }

    public Vector3 startRef
    {
      set
      {
        if (_startRef != value)
        {
          UpdateStartRef(value);
        }
      }
    }

    public Vector3 endRef
    {
      set
      {
        if (_endRef != value)
        {
          UpdateEndRef(value);
        }
      }
    }

    private float _length;
    private float _displayScale;
    private Utils.Units.DistanceSystem _displayUnit;
    private Vector3 _startRef;
    private Vector3 _endRef;

    private void UpdateDisplayScale(float scale)
    {
      // The incoming scale is multiplied by visualScale. With the default 0.1, scale 2 gives 0.2
      // for the caps and span thickness, and a reference radius of 0.1.
      _displayScale = visualScale * scale;
      UpdateLengthVisuals();
    }

    private void UpdateDisplayUnit(Utils.Units.DistanceSystem unit)
    {
      _displayUnit = unit;
      // The label is reformatted with the stored length even while it is hidden, so it reads
      // correctly when it is shown again.
      labelText.text = Utils.Units.FormatDistance(_displayUnit, _length);
    }

    private void UpdateStartRefVisuals()
    {
      if (startRefTransform)
      {
        float radius = refRadius;
        // The line runs from the start cap at x = -length/2 to that point plus _startRef. The
        // transform is rotated from +x onto the vector, stretched on x to the vector's length and
        // placed at the midpoint. For example, length 2 and _startRef (0, 1, 0) give position (-1,
        // 0.5, 0) and an x scale of 1.
        Vector3 lineStart = new Vector3(-_length * 0.5f, 0f, 0f);
        Vector3 lineEnd = lineStart + _startRef;
        startRefTransform.localRotation = Quaternion.FromToRotation(Vector3.right, _startRef);
        startRefTransform.localScale = new Vector3(_startRef.magnitude, radius, radius);
        startRefTransform.localPosition = 0.5f * (lineStart + lineEnd);
      }
    }

    private void UpdateEndRefVisuals()
    {
      if (endRefTransform)
      {
        float radius = refRadius;
        Vector3 lineStart = new Vector3(_length * 0.5f, 0f, 0f);
        Vector3 lineEnd = lineStart + _endRef;
        endRefTransform.localRotation = Quaternion.FromToRotation(Vector3.right, _endRef);
        endRefTransform.localScale = new Vector3(_endRef.magnitude, radius, radius);
        endRefTransform.localPosition = 0.5f * (lineStart + lineEnd);
      }
    }

    private void UpdateLengthVisuals()
    {
      float clampedLength = Mathf.Max(_length, 0f);
      Vector3 scale = _displayScale * Vector3.one;
      startCap.localScale = scale;
      endCap.localScale = scale;
      label.localScale = scale;

      float capSize = _displayScale;
      // The span fills the gap between the caps, taking one cap size from each side. For example,
      // length 1 and display scale 0.2 give a span x scale of 0.6, with the caps at plus and minus
      // 0.5. A negative length is treated as 0.
      float spanX = clampedLength - 2f * capSize;
      float halfLength = clampedLength / 2f;
      span.localScale = new Vector3(spanX, _displayScale, _displayScale);
      startCap.localPosition = new Vector3(-halfLength, 0f, 0f);
      endCap.localPosition = new Vector3(halfLength, 0f, 0f);

      // Reference lines depend on the half length and on refRadius, so they are laid out again
      // whenever either one changes.
      UpdateStartRefVisuals();
      UpdateEndRefVisuals();
    }

    private void UpdateLength(float len)
    {
      _length = len;
      UpdateLengthVisuals();
      // A near-zero or negative length hides the label instead of showing a reading.
      if (NonZeroPositiveLength(_length))
      {
        labelText.gameObject.SetActive(true);
        labelText.text = Utils.Units.FormatDistance(_displayUnit, _length);
      }
      else
      {
        labelText.gameObject.SetActive(false);
      }
    }

    private void UpdateStartRef(Vector3 v)
    {
      _startRef = v;

      // If refVector is zero (sqrMag == 0) then the line does not exist
      if (_startRef.sqrMagnitude > 0)
      {
        if (!startRefTransform)
        {
          // The new line keeps local placement under this object and takes this object's layer, so
          // it renders with the rest of the measurement.
          var startRefObj = Instantiate(refLinePrefab, transform, false);
          startRefObj.SetLayerRecursively(gameObject.layer);
          startRefTransform = startRefObj.transform;
          renderersDirty = true;
        }

        UpdateStartRefVisuals();
      }
      else if (startRefTransform)
      {
        // DestroyImmediate removes the object at once, so a renderer refresh made straight after
        // this update no longer includes it.
        DestroyImmediate(startRefTransform.gameObject);
        startRefTransform = null;
        renderersDirty = true;
      }
    }

    private void UpdateEndRef(Vector3 v)
    {
      _endRef = v;
      if (_endRef.sqrMagnitude > 0)
      {
        if (!endRefTransform)
        {
          var endRefObj = Instantiate(refLinePrefab, transform, false);
          endRefObj.SetLayerRecursively(gameObject.layer);
          endRefTransform = endRefObj.transform;
          renderersDirty = true;
        }

        UpdateEndRefVisuals();
      }
      else if (endRefTransform)
      {
        DestroyImmediate(endRefTransform.gameObject);
        endRefTransform = null;
        renderersDirty = true;
      }
    }

    public static bool NonZeroPositiveLength(float m)
    {
      return m > LengthEpsilon;
    }

    /// <summary>
    /// Unlike NonZeroPositiveLength, this also accepts negative values whose magnitude is above the
    /// threshold.
    /// </summary>
    public static bool NonZeroLength(float m)
    {
      return Mathf.Abs(m) > LengthEpsilon;
    }
  }
}
