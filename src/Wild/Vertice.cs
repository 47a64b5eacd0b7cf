/*
 * Plain holder pairing an integer index with a Vector3 position.
 */
using UnityEngine;

namespace Wild {
  public class Vertice {
    public int index;
    public Vector3 position;

    public Vertice(int index, Vector3 position) {
      this.index = index;
      this.position = position;
    }
  }
}
