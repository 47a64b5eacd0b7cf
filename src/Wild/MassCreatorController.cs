/*
 * Drives two-handed box creation: the offset between two tracked transforms defines an
 * axis-aligned box whose centre and size, in space-local coordinates, go to one of two creators on
 * every Update. In CUBE mode the box becomes Port cube content, locked while dragged and unlocked
 * on End. In COLLIDER mode it becomes a new collider on the focused prop's CollisionModel,
 * published as metadata under a lock. StartCreate picks the mode and starts the creator, and
 * StopCreate snaps the box, records undo and ends it.
 */
using UnityEngine;

using Port;
using Color = UnityEngine.Color;
using Transform = UnityEngine.Transform;

namespace Wild {

  public class MassCreatorController : ControllerComponent {
    public enum MassType {
      CUBE, COLLIDER
    }

    public MassType mode { get; private set; }

    private Vector3 centerPosition;
    private Vector3 scale;
    private CursorController c1;
    private Transform c2;
    private DeviceController hand;

    private CubeCreator _cubeCreator;
    private CollisionCreator _collisionCreator;

    /// <summary>
    /// Forwards to the collider creator only; COLLIDER mode reads it in Start, so it must be set
    /// before StartCreate in that mode.
    /// </summary>
    public PropVC focusedProp {
      get { return _collisionCreator.focusedProp; }
      set { _collisionCreator.focusedProp = value; }
    }

    #region private setters and getter
    /// <summary>
    /// Selects the creator for the current mode; an unexpected mode logs an error and falls back to
    /// the cube creator.
    /// </summary>
    private Creator _creator {
      get {
        if (mode == MassType.CUBE) {
          return _cubeCreator;
        }
        if (mode == MassType.COLLIDER) {
          return _collisionCreator;
        }
        Debug.LogError("Mode is set to unkown value. Can't return the proper Creator");
        return _cubeCreator; //Undefined behaviour, substitute by some other default
      }
    }

    private GridController grid {
      get {
        try {
          return player.GrabParams.Grid;
        } catch {
          return null;
        }
      }
    }

    public Transform spaceT {
      get {
        return hand.room.space.spaceTransform;
      }
    }

    #endregion
    public bool measuringOn { set { _creator.measuringOn = value; } }


    public void Init(PlayerController player, DeviceController hand) {
      base.Init(player);
      this.hand = hand;
      _cubeCreator = new CubeCreator(port);
      _collisionCreator = new CollisionCreator(port);
      mode = MassType.CUBE;
    }

    void Update() {
      // Nothing happens until the active creator holds something; HasCube is true from a
      // successful Start until End.
      if (!_creator.HasCube) return;

      updatePosition();
      _creator.Update(centerPosition, scale);
    }

    void OnDisable() {
      // Disabling ends any creation in progress with no final update and no undo entry, because
      // ctrl is null.
      StopCreate(null);
    }

    // Controller1 is the cursor that started the grab
    public bool StartCreate(CursorController c1, Transform c2, MassType mode, CollisionModel model) {
      // The mode and both transforms are stored before updatePosition, which reads the hands and
      // snaps only outside COLLIDER mode.
      this.mode = mode;
      this.c1 = c1;
      this.c2 = c2;
      updatePosition();
      var materialPack = this.player.room.space.materialPack;
      _creator.Start(centerPosition, scale, Quaternion.identity, materialPack.currentColor, materialPack.currentMaterialId, model);
      return true;
    }

    public bool StopCreate(ToolController ctrl) {
      if (!_creator.HasCube) return false;

      if (ctrl != null) {
        updatePosition();
        var snappedPosition = centerPosition;
        // Only cube mode snaps the centre to the grid, passing half the box size.
        if (mode != MassType.COLLIDER) {
          snappedPosition = grid.SnapLocalOffsetInv(snappedPosition, scale / 2.0f);
        }
        _creator.Update(snappedPosition, scale);
        // The undo entry is made before End because End clears the cube creator's id and update,
        // which the undo action reads.
        _creator.CreateUndoAction(ctrl);
      }
      // Pinned corners are cleared so the next creation starts with both ends following the hands.
      _creator.handControlledCornerSet = false;
      _creator.massitControlledCornerSet = false;

      _creator.End();

      c1 = null;
      c2 = null;

      return true;
    }

    // The axis aligned bounding box
    private void updatePosition() {
      Vector3 vectorSize = c1.transform.position - c2.transform.position;
      Vector3 dimensions = vectorSize;
      scale = spaceT.InverseTransformVector(dimensions);
      Vector3 mid;

      // If one of the corners have been set manually (the user pressed A or B on the
      // propped controller to set the start of one the dimensions) we lock that corner's position
      // and the other end is effectively the ending controller's position.
      // getting to the mid of the cube is also different, it needs to get calculated considering
      // the locked corner first, and then considering the ending corner we get the actual position
      // of the mid in space.
      if (_creator.handControlledCornerSet) {
        // If both corners are pinned the hand corner wins and the box runs from it to c1; the
        // else-if means the other pinned corner is ignored.
        vectorSize = (c1.transform.position) - _creator.handControlledCornerPosition;
        dimensions = vectorSize;
        scale = spaceT.InverseTransformVector(dimensions);
        if (mode != MassType.COLLIDER) {
          scale = grid.SnapLocalScale(scale);
        }
        mid = _creator.handControlledCornerPosition + vectorSize / 2.0f;
      }
      else if (_creator.massitControlledCornerSet) {
        vectorSize = (c2.transform.position) - _creator.massitControlledCornerPosition;
        dimensions = vectorSize;
        scale = spaceT.InverseTransformVector(dimensions);
        if (mode != MassType.COLLIDER) {
          scale = grid.SnapLocalScale(scale);
        }
        mid = _creator.massitControlledCornerPosition + vectorSize / 2.0f;
      }
      else {
        // Worked case with no pinned corner: c1 at (2,1,0) and c2 at (0,0,0) give vectorSize
        // (2,1,0) and mid (1,0.5,0); scale is that vector in space-local terms and may have
        // negative parts, which the creators pass through Abs.
        vectorSize = (c1.transform.position) - c2.transform.position;
        dimensions = vectorSize;
        scale = spaceT.InverseTransformVector(dimensions);
        if (mode != MassType.COLLIDER) {
          scale = grid.SnapLocalScale(scale);
        }
        mid = c2.transform.position + vectorSize / 2.0f;
      }
      centerPosition = spaceT.InverseTransformPoint(mid);
    }

    internal void SetCubeCornerPosition(bool isMassitController) {
      // Each corner is pinned only once and stays until StopCreate clears the flags; the massit
      // flag captures c1, the hand flag captures c2.
      if (isMassitController && !_creator.massitControlledCornerSet) {
        _creator.massitControlledCornerSet = true;
        _creator.massitControlledCornerPosition = c1.transform.position;
      }

      if (!isMassitController && !_creator.handControlledCornerSet) {
        _creator.handControlledCornerSet = true;
        _creator.handControlledCornerPosition = c2.transform.position;
      }
    }

    #region Creators implementations
    private abstract class Creator {
      public bool measuringOn;
      public bool handControlledCornerSet;
      public Vector3 handControlledCornerPosition;
      public bool massitControlledCornerSet;
      public Vector3 massitControlledCornerPosition;
      protected readonly Port.Api _port;

      public abstract bool HasCube { get; }
      public Creator(Port.Api port) {
        _port = port;
      }
      public abstract void Start(Vector3 position, Vector3 scale, Quaternion rotation, Color color, string materialId, CollisionModel model);

      public abstract void Update(Vector3 position, Vector3 scale);

      public abstract void End();

      public abstract void CreateUndoAction(ToolController ctrol);
    }

    /// <summary>
    /// Adds one collider to the given model, holds a lock on the focused prop's lock id for the
    /// duration, and republishes the whole collection on every Start and Update.
    /// </summary>
    private class CollisionCreator : Creator {
      private CollisionModel model;
      string lockid;
      // Points to the current collider being modified
      private int colliderId;
      MeasurementBoxVC measurementVC;

      public PropVC focusedProp;

      public CollisionCreator(Port.Api port) : base(port) {
      }

      public override bool HasCube {
        get { return model != null && model.colliders != null; }
      }

      readonly CollisionUndoModel undo = new CollisionUndoModel();

      // Position, scale, rotation are content space
      public override void Start(Vector3 position, Vector3 scale, Quaternion rotation, Color color, string materialId, CollisionModel model) {
        this.model = model;
        if (model == null) return;

        // The undo snapshot is taken before the new collider is added, so undoing restores the
        // list without it.
        undo.Start(model, focusedProp.id);

        // The lock id joins the prop's id and file key; End unlocks the same id.
        lockid = focusedProp.id + "_" + focusedProp.fileKey;
        PortSdk.Instance.port.Lock(lockid, LockLevel.TRANSIENT);

        var c = new ColliderSerializer();
        colliderId = model.Add(c);

        SetColliderTransform(position, scale, rotation);
        SendUpdate(lockid);
      }

      public override void Update(Vector3 position, Vector3 scale) {
        // Rotation stays identity while dragging; StartCreate also passes identity to Start.
        SetColliderTransform(position, scale, Quaternion.identity);
        SendUpdate(lockid);
      }

      public override void End() {
        // Clearing model first makes HasCube false, so later Update and StopCreate calls do
        // nothing.
        model = null;
        if (!string.IsNullOrEmpty(lockid)) {
          PortSdk.Instance.port.Unlock(lockid);
        }

        if (measurementVC) {
          GameObject.Destroy(measurementVC.gameObject);
          measurementVC = null;
        }
      }

      public override void CreateUndoAction(ToolController ctrl) {
        // Snapshots the collection after the final update and sends it with the Start snapshot as
        // one undo step.
        undo.End();
      }

      // position, scale, rotation are in content space. This needs to be translated to the 
      // collider local space
      void SetColliderTransform(Vector3 positionInSpace, Vector3 scaleInSpace, Quaternion rotationInSpace) {
        if (model == null) return;

        // Converts from space-local to world with spaceT, then into the prop's local frame, so the
        // stored collider is relative to the prop.
        var positionInWorld = focusedProp.spaceT.TransformPoint(positionInSpace); // World position
        var scaleInWorld = focusedProp.spaceT.TransformVector(scaleInSpace); // World scale

        var positionInCollider = focusedProp.transform.InverseTransformPoint(positionInWorld);
        // Abs keeps the size positive whichever way the hands were dragged or whichever axis the
        // frames flip.
        var scaleInCollider = focusedProp.transform.InverseTransformVector(scaleInWorld).Abs();
        var sic = scaleInCollider;

        // Rotations are ignored for now
        var roti = rotationInSpace;
        model.UpdateTransform(colliderId, positionInCollider, roti, sic);
        // Update measurements
        if (measuringOn) {
          if (!measurementVC) {
            measurementVC = GameObject.Instantiate(Wildspace.measurementPrefab, focusedProp.transform);
            measurementVC.gameObject.SetLayerRecursively(focusedProp.layer);
          }
          measurementVC.gameObject.SetActive(true);

          // Inverse our scale so we can have a constant sized box
          var lossyScale = focusedProp.transform.lossyScale;
          var spaceLossyScale = focusedProp.space.viewT.lossyScale;

          // Dividing by the prop's x scale keeps the box a fixed world size: a lossyScale.x of 2
          // gives 0.125 locally, which is 0.25 in world.
          measurementVC.SetSize((1.0f / lossyScale.x) * 0.25f);
          measurementVC.SetMeasurement(new Bounds(positionInCollider, sic), (lossyScale.x / spaceLossyScale.x));
        }
        else {
          measurementVC?.gameObject.SetActive(false);
        }
      }

      void SendUpdate(string contentPath) {
        if (model != null) {
          model.UpdateNetwork(contentPath);
        }
      }
    }

    private class CubeCreator : Creator {
      public Port.CubeUpdate cubeUpdate;
      public string id { get; private set; }

      public override bool HasCube {
        get { return cubeUpdate != null; }
      }

      public CubeCreator(Port.Api port) : base(port) {
      }
      public override void Start(Vector3 position, Vector3 scale, Quaternion rotation, Color color, string materialId, CollisionModel model) {
        // Any previous state is dropped first; the id is read back from cubeUpdate after
        // CreateContent.
        Clear();
        cubeUpdate = new Port.CubeUpdate(null,
            PortSdk.PortVec(position),
            PortSdk.PortVec(rotation),
            PortSdk.PortVec(scale.Abs()));
        cubeUpdate.parentid = _port.spaceid;
        cubeUpdate.color = PortSdk.PortVec(color);
        cubeUpdate.materialId = materialId;
        cubeUpdate.measuring = measuringOn;
        _port.CreateContent(cubeUpdate, "[zclz]");
        id = cubeUpdate.id;
      }

      public override void Update(Vector3 position, Vector3 scale) {
        if (cubeUpdate == null) return;

        cubeUpdate.position = PortSdk.PortVec(position);
        cubeUpdate.scale = PortSdk.PortVec(scale.Abs());
        // Each update sends a fresh CubeUpdate by id with identity rotation and transformLocked
        // set, while the stored cubeUpdate keeps the last values.
        cubeUpdate.rotation = new Vec4(0, 0, 0, 1);

        var cubeUpdate2 = new Port.CubeUpdate(id,
            cubeUpdate.position.value,
            cubeUpdate.rotation.value,
            cubeUpdate.scale.value);
        cubeUpdate2.transformLocked = true;
        cubeUpdate2.measuring = measuringOn;
        _port.UpdateContent(cubeUpdate2);
      }

      public override void End() {
        if (cubeUpdate == null) return;

        // The last values are sent again with transformLocked and measuring off, then the id is
        // unlocked and the state cleared, so HasCube becomes false.
        var cubeUpdate2 = new Port.CubeUpdate(cubeUpdate.id,
            cubeUpdate.position.value,
            cubeUpdate.rotation.value,
            cubeUpdate.scale.value);
        cubeUpdate2.transformLocked = false;
        cubeUpdate2.measuring = false;
        _port.UpdateContent(cubeUpdate2);
        _port.Unlock(id);
        Clear();
      }

      void Clear() {
        cubeUpdate = null;
        id = null;
      }

      public override void CreateUndoAction(ToolController ctrl) {
        // Reads id and cubeUpdate, so it must run before End clears them.
        var action = new ContentCreateAction(id, cubeUpdate);
        ctrl.RegisterAction(action);
      }

    }
    #endregion
  }
}
