/*
 * Converts System.Numerics vectors and quaternions to the matching Unity types by copying
 * components one to one, with no change of axes.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Wild.Unity {
  public static class Numerics {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector3 Convert(System.Numerics.Vector3 v) {
      return new Vector3(v.X, v.Y, v.Z);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Quaternion Convert(System.Numerics.Quaternion q) {
      return new Quaternion(q.X, q.Y, q.Z, q.W);
    }
  }
}
