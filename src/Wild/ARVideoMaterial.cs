/*
 * Unity component that only carries one Material reference, assignable in the Inspector.
 */
using UnityEngine;

namespace Wild
{
  public class ARVideoMaterial : MonoBehaviour
  {
    public Material material;
  }
}
