using UnityEngine;
using Port;
using Transform = UnityEngine.Transform;

namespace Wild {
  /// <summary>
  /// Start adds a new collider to the model at the source's local pose, and UpdateTransform moves
  /// that copy with the cursor. End releases the lock and closes undo.
  /// </summary>
  public class CollisionCopyController {
    private readonly CollisionModel model;
    private readonly string contentid;
    private readonly string lockid;
    readonly CollisionUndoModel undo = new CollisionUndoModel();


    public CollisionCopyController(CollisionModel model, string contentid, string lockid) {
      this.model = model;
      this.contentid = contentid;
      this.lockid = lockid;
      // Undo recording opens here and closes in End.
      undo.Start(model, contentid);
    }

    private int colliderId;
    private BaseTransform srcTransform; // the collider state at start
    private BaseTransform dragStart; // the starting trasform in the collider's coordinates (center by default)
    private Vector3 startPos; // the position of the cursor when the drag started
    private Transform currentContext;
    private GameObject axisGraphic;

    public bool Start(Transform collider_t, Transform cursor_t, Transform space_t) {
      currentContext = space_t;
      // Source transform, in space relative to content
      srcTransform = new BaseTransform(
          collider_t.localPosition,
          collider_t.localRotation,
          collider_t.localScale);
      // Start position on the collider's frame of reference - usually the center of the collider
      dragStart = new BaseTransform(
          cursor_t.InverseTransformPoint(collider_t.position),
          cursor_t.InverseTransformRotation(collider_t.rotation),
          collider_t.localScale);

      startPos = cursor_t.position;

      ColliderSerializer cs = new ColliderSerializer();
      cs.position = collider_t.localPosition;
      cs.rotation = collider_t.localRotation;
      cs.scale = collider_t.localScale;
      // The copy is a new model entry, and the source collider is left unchanged.
      colliderId = model.Add(cs);
      return true;
    }

    public void UpdateTransform(Transform cursor_t, Transform space_t, AxisConstraints constraints = null) {
      // First calculate <position, rotation, space_t>
      Vector3 newpos = currentContext.InverseTransformPoint(cursor_t.TransformPoint(dragStart.position));
      Quaternion newrot = currentContext.InverseTransformRotation(cursor_t.rotation * dragStart.rotation);

      if (constraints && constraints.constraintsOn) {
        // axis constraints on, snap
        constraints.Snap(srcTransform.position, Quaternion.identity, ref newpos);

        // rotation does not change
        newrot = srcTransform.rotation;

        // Show axis graphic
        if (!axisGraphic) {
          // Created once at the cursor's start position and reused on later constrained updates.
          axisGraphic = GameObject.Instantiate(Wildspace.axisPrefab);
          axisGraphic.SetLayerRecursively(currentContext.gameObject.layer);
          axisGraphic.transform.position = startPos;
          axisGraphic.transform.rotation = currentContext.rotation;
        }
        axisGraphic.SetActive(true);
      } else {
        // axis constraints off
        axisGraphic?.SetActive(false);
      }

      // Changes flagged?
      if (model.UpdateTransform(colliderId, newpos, newrot)) {
        UpdateNetwork();
      }
    }

    public void End() {
      // Make sure the network process ends
      PortSdk.Instance.port.Unlock(lockid);

      undo.End();

      if (axisGraphic) {
        GameObject.Destroy(axisGraphic);
      }
    }

    void UpdateNetwork() {
      var state = PortSdk.Instance.port.GetLockState(lockid);
      // This may happen when the proxy has gone away
      if (state.isPeer) return;

      // Takes a transient lock only when it is not already ours, so repeated updates do not lock
      // again.
      if (!state.isMine) {
        PortSdk.Instance.port.Lock(lockid, LockLevel.TRANSIENT);
      }
      model.UpdateNetwork(lockid);
    }

    // A simple transform for position, rotation and scale
    struct BaseTransform {
      public Vector3 position;
      public Quaternion rotation;
      public Vector3 scale;

      public BaseTransform(Vector3 position, Quaternion rotation, Vector3 scale) {
        this.position = position;
        this.rotation = rotation;
        this.scale = scale;
      }
    }
  }
}
