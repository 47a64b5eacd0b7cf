using UnityEngine;
using Wild;

/// Model changer for simple button/lever type of object. (Slide to press vs rotation or capacitivve touch)
public class ButtonModelVC : Axis1VC
{
  // Inspector vars
  public Vector3 displacement;

  // Privates
  Vector3 origin;

  float _axis = 0.0f;

  // Properties
  public override float axis
  {
    get { return _axis; }
    set
    {
      // Axis 0 sits at the origin captured by Init and 1 at origin plus displacement, so Init must
      // run first.
      transform.localPosition = origin + displacement * value;
      _axis = value;
    }
  }

  public override void Init()
  {
    origin = transform.localPosition;
  }
}
