using UnityEngine;
using Port;

namespace Wild {
  public static class Massit {
    // Event names used in mesh handle paths
    public enum Events { MeshHandleUpdate = 0 }

    // View State
    public enum Mode { IDLE, MASSING, TOUCHING_TOOLTIP, TOUCHING_CUBIT, EDITING_FACES, DRAGGING_FACE }

    // Determines the mesh modification action for the selected cubit
    public enum MeshMode { FACE, EDGE, VERT }

    // Content path for local state
    public static string MeshModifyId = "_MeshMod";

    // Content path for mesh handle updates 
    public static string GetMeshHandlePath(string playerId, string cubitId, int i) {
      // The enum adds its name, not its value, and no '_' follows it: ("p1","c7",2) gives
      // "p1_MeshHandleUpdatec7_2".
      return playerId + "_" + Events.MeshHandleUpdate + cubitId + "_" + i;
    }
  }
}
