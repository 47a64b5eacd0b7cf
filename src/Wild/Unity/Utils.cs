using UnityEngine;
using Wild.Native;
using Wild.Utils;
using Quaternion = UnityEngine.Quaternion;
using LayerMask = UnityEngine.LayerMask;
using WildMath;

namespace Wild.Unity {
  public static class Utils {
    const float epsilonSVD = 0.00024414062f; // 1/2^12

    /// <summary>
    /// Set an object rotated, scaled and positioned by the matrix. If *mangleNames* is true, the game object will be
    /// renamed with the suffix ".QS".
    /// </summary>
    public static GameObject SetAffineTransform(this GameObject obj, Matrix4x4 mat, bool mangleNames = true) {
      // rotation components + scale
      mat.RotationComponent().SingularValueDecomposition(out var Q, out var S, out var V, Utils.epsilonSVD);
      // Column 3 holds the translation; the decomposition splits the rest into Q * S * V.
      return SetAffineTransform(obj, mat.GetColumn(3), Q, S, V, mangleNames);
    }

    public static GameObject SetAffineTransform(this GameObject obj, Matrix4x4 mat, out Quaternion Q, out Vector3 S, out Quaternion V, bool mangleNames = true)
    {
      // rotation components + scale
      mat.RotationComponent().SingularValueDecomposition(out Q, out S, out V, Utils.epsilonSVD);
      return SetAffineTransform(obj, mat.GetColumn(3), Q, S, V, mangleNames);
    }

    /// <summary>
    /// A Transform cannot apply a rotation before its scale, so a non-identity V goes on obj. A new
    /// holder then takes position, Q and S, giving holder * obj = T * Q * S * V. The holder is
    /// returned and takes obj's place under the old parent. Unlike the matrix overloads, names are
    /// left alone by default.
    /// </summary>
    public static GameObject SetAffineTransform(this GameObject obj, Vector3 localPosition, Quaternion Q, Vector3 S, Quaternion V, bool mangleNames = false) {
      var parent = obj.transform.parent;
      var name = obj.name;

      if (V != Quaternion.identity) {
        // create a holder object to set V when Q*S doesn't contain it
        var holder = new GameObject(name);
        // Keeps the holder on the same Unity layer as obj.
        holder.layer = obj.layer;

        // this object (which came from the original glTF) has rotation V
        if (mangleNames) {
          obj.name += ".V";
        }
        obj.transform.SetLocalTransform(Vector3.zero, V, Vector3.one);

        // false keeps obj's local values, so V stays local to the holder.
        obj.transform.SetParent(holder.transform, false);

        holder.transform.SetParent(parent, false);
        obj = holder;
      }

      if (mangleNames) {
        obj.name += ".QS";
      }
      obj.transform.SetLocalTransform(localPosition, Q, S);
      return obj;
    }

    public static GameObject SetAffineTransform(this GameObject obj, Quaternion Q, Vector3 S, Quaternion V, bool mangleNames = true) {
      return SetAffineTransform(obj, Vector3.zero, Q, S, V, mangleNames);
    }

    public static void AddMeshComponents(GameObject obj, Mesh mesh, Material[] materials) {
      var filter = obj.AddComponent<MeshFilter>();
      var renderer = obj.AddComponent<MeshRenderer>();

      filter.sharedMesh = mesh;
      renderer.sharedMaterials = materials;
    }

    /// <summary>
    /// Inserts a new GameObject between the calling object and its parent and returns the new object.
    /// </summary>
    public static GameObject Demote(GameObject obj) {
      // The new parent has an identity local transform, so obj keeps its world placement.
      var parent = new GameObject(obj.name);
      parent.transform.SetParent(obj.transform.parent, false);
      obj.transform.SetParent(parent.transform, false);
      return parent;
    }

    // encapsulate common problem of sorting hits; returns a negative value if *h0* is nearer than *h1*
    public static int NearToFar(RaycastHit h0, RaycastHit h1) {
      float delta = h0.distance - h1.distance;
      if (delta > 0.0f) {
        return 1;
      }

      if (delta < 0.0f) {
        return -1;
      }

      return 0;
    }
  }
}
