/*
 * Moves one handle of a cubit's mesh: while dragged, it locks that cubit's transform through the
 * port and sends the handle's position, optionally snapped to a grid, on a path built from player,
 * cubit and handle index. Init must run before cubitId is set, because the setter reparents
 * through the workspace's objects. OnGrabDown stores the grid that SendTransform reads afterwards.
 */
using UnityEngine;

namespace Wild {
  public class MeshHandleGrabbable : Grabbable {
    private WorkspaceVC space;
    public int handleI = -1;

    private GridController grid;
    private Vector3 lastSnapPosition = Vector3.zero;

    private string playerId = "";

    private string _cubitId = "";
    public override string abilityId => viewId;

    public string cubitId {
      get { return _cubitId;  }
      set {
        // Setting the same id does nothing; otherwise any grab in progress is ended before the
        // handle moves to another cubit.
        if (value == _cubitId) { return; }
        if (dragging) {
          Debug.LogWarning("Changing grabbable mid grab");
          ForceStopDrag();
        }
        _cubitId = value;
        // The id must be a key of space.objects, and the handle becomes that object's child.
        transform.SetParent(space.objects[value].transform);
      }
    }

    private string viewId = "";
    public void Init(WorkspaceVC space, string playerId, string viewId) {
      this.space = space;
      this.playerId = playerId;
      this.viewId = viewId;
    }

    public override void OnGrabDown(CursorController cursor) {
      base.OnGrabDown(cursor);
      if (dragging) {
        grid = cursor.player.GrabParams.Grid;
        // Snapping measures movement from where the grab began.
        lastSnapPosition = startPos;
      }
    }

    protected override void StartDrag() {
      base.StartDrag();
      port.Lock(cubitId, Port.LockLevel.Transform);
    }

    protected override void StopDrag(bool cancel = false) {
      base.StopDrag(cancel);
      port.Unlock(cubitId);
    }

    protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale) {
      // A cell size of zero sends the raw position.
      if (grid.gridCellSize != 0) {
        if (grid.enforceAlwaysSnap) {
          // Hysteresis: with cell 0.5 and scale 0.2 on every axis, the threshold is 0.2, so a 0.15
          // move stays at the last snap and a 0.25 move snaps and becomes the new reference.
          float delta = (newPos - lastSnapPosition).magnitude;
          Vector3 worldScale = transform.localScale;
          float minScale = Mathf.Min(grid.gridCellSize, worldScale.x, worldScale.y, worldScale.z);
          if (delta > minScale) {
            newPos = SnapPosition(newPos);
            lastSnapPosition = newPos;
          } else {
            newPos = lastSnapPosition;
          }
        } else {
          newPos = SnapPosition(newPos);
        }
      }
      port.msg.Send(Massit.GetMeshHandlePath(playerId, cubitId, handleI), newPos);
    }

    private Vector3 SnapPosition(Vector3 pos) {
      // pos is in the parent's local space; it is taken to world, then into viewT's space and
      // rounded there, so the grid follows the view, then brought back.
      return transform.parent.InverseTransformPoint(
              space.viewT.TransformPoint(
                  GridController.RoundToGrid(
                      space.viewT.InverseTransformPoint(transform.parent.TransformPoint(pos)),
                      grid.gridCellSize
                  )
              )
          );
    }
  }
}
