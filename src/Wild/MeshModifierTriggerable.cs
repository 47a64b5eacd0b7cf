/*
 * Trigger whose id joins the current person id and MeshModifyId.
 */
using UnityEngine;

namespace Wild {
  public class MeshModifierTriggerable : Triggerable {
    public override string id {
      get { return currentPersonId + Massit.MeshModifyId; }
    }
  }
}
