/*
 * Mirrors serialized mesh-modifier data into views: the graphics follow data.active, and on every
 * update the handle views, keyed by cubit id and index, are created, updated or destroyed to match
 * data.handles.
 */
using System.Collections.Generic;
using Port;
using UnityEngine;

namespace Wild {
  public class MeshModifierVC : VCComponent {
    private MeshModSerializer data;

    [Header("Templates")]
    public MeshHandleVC handleTemplate;

    [Header("References")]
    public GameObject graphics;
    private readonly Dictionary<string, MeshHandleVC> handles = new Dictionary<string, MeshHandleVC>();

    private void Awake() {
      // Hidden until incoming data marks the modifier active.
      graphics.SetActive(false);
    }

    public void Init(DeviceVC device) {
      base.Init(device.person);
      graphics.GetComponentInChildren<Triggerable>(true).Init(device.person.id, device.deviceType);
    }

    private void OnDestroy() {
      foreach (var entry in handles) { if (entry.Value != null) { Destroy(entry.Value.gameObject); } }
      handles.Clear();
    }
    public override void UpdateData(ISerializer newData) {
      base.UpdateData(newData);

      data = newData as MeshModSerializer;
      graphics.SetActive(data.active);

      UpdateHandles(data.handles);
    }

    private void UpdateHandles(List<MeshHandleSerializer> tS) {
      // Starts as a copy of all handles; each key found in the data is struck off, and whatever is
      // left is destroyed.
      Dictionary<string, MeshHandleVC> toRemove = new Dictionary<string, MeshHandleVC>(handles);
      MeshHandleVC current = null;
      foreach (var tSerialized in tS) {
        string key = tSerialized.cubitId + "_" + tSerialized.index;
        if (handles.ContainsKey(key)) {
          toRemove.Remove(key);
          current = handles[key];
        } else {
          current = CreateHandle(tSerialized.index, tSerialized.cubitId);
          handles[key] = current;
        }
        // New and existing views both receive the latest data.
        handles[key].UpdateData(tSerialized);
      }
      foreach (var entry in toRemove) { DestroyHandle(entry.Key); }
    }

    private MeshHandleVC CreateHandle(int handleI, string cubitId) {
      // Created without a parent; setting the grabbable's cubitId in Init parents it under the
      // cubit.
      MeshHandleVC tV = Instantiate(handleTemplate);
      tV.Init(person, handleI, cubitId);
      return tV;
    }

    private void DestroyHandle(string key) {
      Destroy(handles[key].gameObject);
      handles.Remove(key);
    }
  }
}
