/*
 * Same contract as the one-axis base, but the axis is a Vector2.
 */
using UnityEngine;

namespace Wild
{
  public abstract class Axis2VC : WildspaceComponent
  {
    public abstract Vector2 axis { get; set; }
    public abstract void Init();
  }
}
