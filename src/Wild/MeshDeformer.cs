/*
 * Deforms a mesh by pushing vertices away from a point, with the push fading linearly with
 * distance. Start copies the mesh vertices as the rest shape. Each AddDeformingForce recomputes
 * every vertex from that rest shape rather than from the last result, so forces do not build up,
 * and ClearDeformingForce restores the rest shape. Render callbacks are passed on to an assigned
 * portal view.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Wild
{
  [RequireComponent(typeof(MeshFilter))]
  [RequireComponent(typeof(MeshRenderer))]
  public class MeshDeformer : MonoBehaviour
  {
    /// <summary>
    /// FORWARD mirrors a force point with positive z across z = 0, and REVERSE mirrors one with
    /// negative z. NONE and BOTH leave the point where it is.
    /// </summary>
    public enum Direction
    {
      FORWARD,    // the object's forward can change
      REVERSE,    // the object's forward can change, backward only
      NONE,       // the object's forward CANNOT change
      BOTH,       // the object's forward can change either way
      POSITIVE = FORWARD, NEGATIVE = REVERSE
    }

    [HideInInspector]
    public PortalView portal;

    protected Mesh deformingMesh;
    protected Vector3[] originalVertices;
    protected Vector3[] displacedVertices = new Vector3[0];

    public bool lockXEdges;
    public bool lockYEdges;
    public bool lockZEdges;

    void Start()
    {
      // Reading MeshFilter.mesh gives this renderer its own mesh instance, so the deformation does
      // not change other objects that share the asset.
      deformingMesh = GetComponent<MeshFilter>().mesh;
      originalVertices = deformingMesh.vertices;
      displacedVertices = new Vector3[originalVertices.Length];
      for (int i = 0; i < originalVertices.Length; i++)
      {
        displacedVertices[i] = originalVertices[i];
      }
    }

    /// <summary>
    /// Relies on Start having cached the rest vertices and the mesh.
    /// </summary>
    public void ClearDeformingForce()
    {
      for (int i = 0; i < originalVertices.Length; i++)
      {
        displacedVertices[i] = originalVertices[i];
      }
      deformingMesh.vertices = displacedVertices;
      deformingMesh.RecalculateNormals();
    }

    public void AddDeformingForce(Vector3 point, float force, Direction dir)
    {

      // Calls made before Start has cached the mesh are ignored.
      if (deformingMesh == null)
      {
        return;
      }

      point = transform.InverseTransformPoint(point);

      for (int i = 0; i < displacedVertices.Length; i++)
      {
        AddForceToVertex(i, point, force, dir);
      }

      deformingMesh.vertices = displacedVertices;
      deformingMesh.RecalculateNormals();
    }



    protected virtual void AddForceToVertex(int i, Vector3 point, float force, Direction dir)
    {
      // With an axis locked, any vertex whose rest coordinate on that axis is exactly -0.5 or 0.5
      // does not move.
      if (lockXEdges)
      {
        if (originalVertices[i].x == -.5f || originalVertices[i].x == .5f)
        {
          return;
        }
      }
      if (lockYEdges)
      {
        if (originalVertices[i].y == -.5f || originalVertices[i].y == .5f)
        {
          return;
        }
      }
      if (lockZEdges)
      {
        if (originalVertices[i].z == -.5f || originalVertices[i].z == .5f)
        {
          return;
        }
      }
      var localPos = point;
      if (dir != Direction.NONE)
      {
        if ((dir == Direction.FORWARD && localPos.z > 0) || (dir == Direction.REVERSE && localPos.z < 0))
        {
          localPos.z *= -1;
        }
      }
      // The offset is multiplied by the object's scale so that distance is measured in scaled
      // units, and the resulting push is divided back into local units. For example, force 1 and a
      // scaled distance of 0.3 move the vertex 0.7 away from the point, while a vertex 1 or more
      // away stays put. The sign of force is ignored.
      var globalDiff = (originalVertices[i] - localPos);
      var diff = new Vector3(
        globalDiff.x * transform.localScale.x,
        globalDiff.y * transform.localScale.y,
        globalDiff.z * transform.localScale.z);

      var forceMag = Mathf.Max(Mathf.Abs(force) - diff.magnitude, 0);
      var forceVector = diff.normalized * forceMag;
      forceVector =
        new Vector3(forceVector.x / transform.localScale.x, forceVector.y / transform.localScale.y, forceVector.z / transform.localScale.z);

      displacedVertices[i] = originalVertices[i] + forceVector;
    }

    void OnWillRenderObject()
    {
      if (portal != null)
      {
        portal.OnWillRenderObject();
      }
    }
  }
}
