using UnityEngine;
using UnityEngine.Rendering;

namespace Wild
{
  /// Display a label via a quad in the same position as the main annotation
  /// mesh, but offset so it appears to be in front of the annotation mesh and
  /// facing the player.
  [RequireComponent(typeof(Renderer))]
  public class DistanceContentAnnotation : MonoBehaviour
  {
    public Transform target;
    public SpriteRenderer quadSprite;

    public Transform t0;
    public Transform t1;

    // Update the transform position to ensure the label is in front of the main
    // annotation mesh.
    void OnWillRenderObject()
    {
      // Runs once for each camera about to render this object, so the label turns toward whichever
      // camera is drawing it.
      Vector3 a = (Unity.RenderPipelineCamera.current.transform.position - target.position).normalized;
      target.rotation = Quaternion.LookRotation(-a);
      // Offset one parent-local unit from the parent's origin along the camera direction, so the
      // quad sits in front of the mesh.
      target.localPosition = 1f * target.parent.InverseTransformDirection(a);
    }

  }
}
