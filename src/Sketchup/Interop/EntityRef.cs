/*
 * Wraps one private pointer-sized value, and no member exposes it.
 */
using System;

namespace Sketchup.Interop
{
  public struct EntityRef
  {
    private UIntPtr ptr;
  }
}
