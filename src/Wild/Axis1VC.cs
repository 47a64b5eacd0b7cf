/*
 * Base for components driven by one float axis, prepared through Init.
 */
using UnityEngine;

namespace Wild
{
  public abstract class Axis1VC : WildspaceComponent
  {
    public abstract float axis { get; set; }
    public abstract void Init();
  }
}
