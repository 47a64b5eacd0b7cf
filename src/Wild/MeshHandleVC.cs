/*
 * Shows one mesh handle: Init gives the attached MeshHandleGrabbable an id made of person, cubit
 * and handle index and listens for view state changes, which pick one of three graphics.
 * UpdateData applies serialized transform data so the world scale matches the serialized scale.
 */
using UnityEngine;

namespace Wild {
  public class MeshHandleVC : VCComponent {
    public GameObject idleGraphics;
    public GameObject highlightGraphic;
    public GameObject activeGraphic;

    private MeshHandleGrabbable grabbable;

    public void Init(PersonVC person, int handleI, string cubitId) {
      base.Init(person);
      grabbable = gameObject.GetComponent<MeshHandleGrabbable>();
      string viewId = person.id + "_" + cubitId + "_" + handleI;

      grabbable.Init((WorkspaceVC)person.space, person.id, viewId);
      grabbable.handleI = handleI;
      // Set after the grabbable's Init, since the cubitId setter reparents through the workspace.
      grabbable.cubitId = cubitId;

      gameObject.GetComponent<GrabbableView>().Init(viewId, OnViewStateChange);
    }

    public void UpdateState(GrabbableView.State newState) {
      // Everything is turned off first so exactly one graphic ends up shown.
      highlightGraphic.SetActive(false);
      activeGraphic.SetActive(false);
      idleGraphics.SetActive(false);
      switch (newState) {
        case GrabbableView.State.FOCUSED:
          highlightGraphic.SetActive(true);
          break;
        case GrabbableView.State.GRABBED:
          activeGraphic.SetActive(true);
          break;
        default:
          idleGraphics.SetActive(true);
          break;
      }
    }

    private void OnViewStateChange(GrabbableView.State state, GrabToolVC grabToolVC) {
      UpdateState(state);
    }

    public void UpdateData(MeshHandleSerializer data) {
      WildspaceUtils.ApplyDataToTransform(data.transform, grabbable.transform, true);
      // Reset to one so lossyScale reflects only the parents; a target scale of 1 under a parent
      // scale of 2 then gives a local scale of 0.5.
      grabbable.transform.localScale = Vector3.one;
      grabbable.transform.localScale = new Vector3(
        data.transform.scale.x / grabbable.transform.lossyScale.x,
        data.transform.scale.y / grabbable.transform.lossyScale.y,
        data.transform.scale.z / grabbable.transform.lossyScale.z
      );
    }
  }
}
