/*
 * Tracks the cubits touched by the player's mesh-modify trigger and builds handle controllers on
 * them: 8, 6 or 12 per cubit for the vertex, face and edge modes, a cube's counts. The handles sit
 * in a per-cubit dictionary, and their data is kept in data.handles, the list MeshModifierVC turns
 * into views. Changing mode rebuilds handles on all active cubits; deactivating drops them all and
 * forgets the cubits. Init must come first, since it creates data.
 */
using System.Collections.Generic;
using Port;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Wild {
  public class MeshModifierController : WildspaceComponent {
    private PlayerController player;

    public MeshModSerializer data { get; private set; }
    private Dictionary<string, Cube> oldContent = new Dictionary<string, Cube>();
    private Dictionary<string, Cube> newContent = new Dictionary<string, Cube>();

    /// <summary>
    /// The mode is stored in data as an int.
    /// </summary>
    public Massit.MeshMode mode { get { return (Massit.MeshMode)data.mode; }
      set {
        if (value == mode) { return; }
        // Handles of the old mode are all removed, then each active cubit gets handles in the new
        // mode.
        RemoveAllHandles();
        data.mode = (int)value;
        foreach(CubitVC cubit in activeCubits) {
          AddHandles(cubit);
        }
      } }
    
    public bool active {
      get { return data.active; }
      set {
        data.active = value;
        // Setting true adds no handles; cubits join again through enter messages.
        if (!value) {
          RemoveAllHandles();
          activeCubits.Clear();
        }
      }
    }

    [Header("Templates")]
    public MeshHandleController handleTemplate;

    /// <summary>
    /// Cubits now inside the trigger; a cubit may be here without handles if its transform was
    /// locked.
    /// </summary>
    private List<CubitVC> activeCubits = new List<CubitVC>();


    private Dictionary<CubitVC, List<MeshHandleController>> handles
      = new Dictionary<CubitVC, List<MeshHandleController>>();

    public void Init(PlayerController player) {
      this.player = player;
      data = new MeshModSerializer();
      mode = Massit.MeshMode.VERT;
      active = false;

      // Two message prefixes go to OnMeshEnter and one to OnMeshExit; OnDestroy removes the same
      // three keys.
      port.msg.Add<IAbility, Triggerable>("ws_te_" + player.Id + Massit.MeshModifyId, OnMeshEnter);
      port.msg.Add<IAbility, Triggerable>("ws_ts_" + player.Id + Massit.MeshModifyId, OnMeshEnter);
      port.msg.Add<IAbility, Triggerable>("ws_tx_" + player.Id + Massit.MeshModifyId, OnMeshExit);
    }

    protected void OnDestroy() {
      RemoveAllHandles();
      port.msg.Remove<IAbility, Triggerable>("ws_te_" + player.Id + Massit.MeshModifyId, OnMeshEnter);
      port.msg.Remove<IAbility, Triggerable>("ws_ts_" + player.Id + Massit.MeshModifyId, OnMeshEnter);
      port.msg.Remove<IAbility, Triggerable>("ws_tx_" + player.Id + Massit.MeshModifyId, OnMeshExit);
    }


    private void Update() {


    }

    private void FinishUpdate() {
    }


    private void OnMeshEnter(IAbility f, Triggerable c) {
      if(f is CubitAbilities) {
        CubitAbilities cubit = (CubitAbilities)f;
        // Only cubits that pass readyToGrab count, and the Contains check keeps repeated enter
        // messages from adding a cubit twice.
        if(cubit != null && cubit.readyToGrab(null)) {
          CubitVC vc = cubit.GetComponent<CubitVC>();
          if (!activeCubits.Contains(vc)) {
            activeCubits.Add(vc);
            AddHandles(vc);
          }
        }
      }
    }

    private void OnMeshExit(IAbility f, Triggerable c) {
      if (f is CubitAbilities) {
        CubitVC cubit = ((CubitAbilities)f).GetComponent<CubitVC>();
        if (activeCubits.Contains(cubit)) {
          activeCubits.Remove(cubit);
          RemoveHandles(cubit);
        }
      }
    }

    private void AddHandles(CubitVC cubit) {
      // A locked cubit gets no handles now, but it stays active, so a later mode change tries
      // again.
      if (cubit.transformLocked || handles.ContainsKey(cubit)) {
        return;
      }
      switch (mode) {
        case Massit.MeshMode.VERT:
          CreateVertHandles(cubit);
          break;
        case Massit.MeshMode.FACE:
          CreateFaceHandles(cubit);
          break;
        case Massit.MeshMode.EDGE:
          CreateEdgeHandles(cubit);
          break;
      }
    }

    private void RemoveHandles(CubitVC cubit) {
      if (!handles.ContainsKey(cubit)) {
        return;
      }
      foreach (MeshHandleController handle in handles[cubit]) {
        // Each handle's data leaves the serialized list too, keeping it in step with the
        // dictionary.
        data.handles.Remove(handle.data);
        Destroy(handle.gameObject);
      }
      handles.Remove(cubit);
    }
    private void RemoveAllHandles() {
      // The keys are copied because RemoveHandles changes the dictionary during the loop.
      foreach (CubitVC cubit in new List<CubitVC>(handles.Keys)) {
        RemoveHandles(cubit);
      }
    }

    private List<MeshHandleController> InitializeMeshHandles(int num, CubitVC cubit) {
      List<MeshHandleController> handles = new List<MeshHandleController>(num);
      for(int i = 0; i < num; i++) {
        // Each handle is a child of the cubit, and the loop index becomes its handle index.
        MeshHandleController newHandle = Instantiate(handleTemplate, cubit.transform);
        newHandle.Init(player, this, i, cubit);
        handles.Add(newHandle);
        data.handles.Add(newHandle.data);

      }
      return handles;
    }

    private void CreateVertHandles(CubitVC cubit) {
      if(handles.ContainsKey(cubit)) { return; }
      handles.Add(cubit, 
        InitializeMeshHandles(8, cubit)
      );
    }

    private void CreateFaceHandles(CubitVC cubit) {
      if (handles.ContainsKey(cubit)) { return; }
      handles.Add(cubit,
        InitializeMeshHandles(6, cubit)
      );
    }

    private void CreateEdgeHandles(CubitVC cubit) {
      if (handles.ContainsKey(cubit)) { return; }
      handles.Add(cubit,
        InitializeMeshHandles(12, cubit)
      );
    }
  }
}
