/*
 * Holds the editable collider list for one piece of content and syncs it with shared Port metadata
 * under the key "Wild_Col". Local edits go through Add and UpdateTransform, which find colliders
 * by an integer id unique within the list. Removals are queued by RequestRemoveById and applied in
 * Flush, which Update triggers, then published as JSON by UpdateNetwork. Incoming metadata goes
 * through LoadChangedColliders, which ignores text already processed and otherwise replaces the
 * whole collection with a freshly parsed one.
 */
using SimpleJSON;
using System.Collections.Generic;
using UnityEngine;
using Port;

namespace Wild {
  public class CollisionModel {
    // Keeps the colliders list
    public ColliderCollectionSerializer colliders { get; private set; }

    // Flags state for the last data load
    public bool hasError { get; private set; }

    /// <summary>
    /// The last raw strings each loader handled, used to skip reloading identical data; Clear
    /// resets them so the next load is processed.
    /// </summary>
    string lastV2;
    string lastV1;

    public void Clear() {
      colliders = null;
      lastV2 = null;
      lastV1 = null;
      removes.Clear();
    }

    public void Update() {
      if (removes.Count > 0) {
        Flush();
      }
    }

    public bool HasLocal(int localid) {
      if (colliders == null || colliders.colliders == null) return false;
      for (var i = 0; i < colliders.colliders.Count; i++) {
        if (colliders.colliders[i].lid == localid) {
          return true;
        }
      }
      return false;
    }

    // Add a new collider to the list and assign a localId to it.
    public int Add(ColliderSerializer s) {
      if (colliders == null) {
        colliders = new ColliderCollectionSerializer();
      }
      // The new id is one more than the largest present, e.g. ids 1, 4, 2 give 5; the collection
      // is created on first use, so Add works on an empty model.
      s.lid = NewLocalId(colliders);
      colliders.colliders.Add(s);
      return s.lid;
    }

    private readonly HashSet<int> removes = new HashSet<int>();
    private string removelockid;
    public void RequestRemoveById(int localid, string lockid) {
      // The HashSet absorbs duplicate requests; only the most recent lock id is kept, and Flush
      // publishes under it.
      removes.Add(localid);
      removelockid = lockid;
    }

    public bool UpdateTransform(int colliderId, Vector3 position, Quaternion rotation) {
      // Returns false when no collider has this id, e.g. after Clear; CollisionCopyController
      // pushes to the network only on true.
      var c = FindById(colliderId);
      if (c == null) {
        return false;
      }

      c.position = position;
      c.rotation = rotation;
      return true;
    }

    // Update collider transform with local coordinates;
    public bool UpdateTransform(int colliderId, Vector3 position, Quaternion rotation, Vector3 scale) {
      var c = FindById(colliderId);
      if (c == null) {
        return false;
      }

      c.position = position;
      c.rotation = rotation;
      c.scale = scale;
      return true;
    }

    // Remove all dirty colliders before updating the network
    public void Flush() {
      // With no collection the queue is discarded and nothing is sent.
      if (colliders == null) {
        removes.Clear();
        return;
      }
      var cs = new List<ColliderSerializer>();
      foreach (var r in removes) {
        var c = FindById(r);
        if (c != null) {
          cs.Add(c);
        }
      }
      removes.Clear();
      foreach (var c in cs) {
        colliders.colliders.Remove(c);
      }
      // The push happens only when a lock id was supplied, and the id is then forgotten so later
      // Flush calls do not resend.
      if (!string.IsNullOrEmpty(removelockid)) {
        UpdateNetwork(removelockid);
        removelockid = null;
      }
    }

    // Push the collider state into the Port.
    // colliders should not be null
    public void UpdateNetwork(string lockid, bool atomic = false) {
      if (colliders == null) {
        return;
      }

      var colliders_obj = colliders.SerializeToJson(null);
      var cad = new Metadata();
      cad.SetJson("Wild_Col", colliders_obj);

      PortSdk.Instance.port.SetMetadata(lockid, cad, atomic);
    }

    private static int NewLocalId(ColliderCollectionSerializer cs) {
      if (cs == null || cs.colliders == null) {
        return 1;
      }
      // Yields max(lid)+1 over the list, or 1 when it is empty; removing the collider with the
      // largest id lets that id be handed out again.
      var lid = 1;
      for (var i = 0; i < cs.colliders.Count; i++) {
        var cc = cs.colliders[i];
        if (cc.lid >= lid) {
          lid = cc.lid + 1;
        }
      }
      return lid;
    }

    public ColliderSerializer FindById(int localid) {
      if (colliders == null || colliders.colliders == null) return null;
      foreach (var cs in colliders.colliders) {
        if (cs.lid == localid) return cs;
      }
      return null;
    }

    public ColliderCollectionSerializer LoadChangedColliders(Metadata md) {
      // A null result means either nothing new or a failure; hasError tells them apart.
      hasError = false; // reset
      if (md == null) return null;
      return LoadChangedCollidersV1(md);
    }

    ColliderCollectionSerializer LoadChangedCollidersV2(string flat) {
      if (lastV2 == flat) {
        return null;
      }

      try {
        lastV2 = flat;

        colliders = new ColliderCollectionSerializer();
        CollisionIo.Unflatten(flat, colliders);
        return colliders;
      } catch (System.Exception e) {
        Debug.LogError("CollisionModel.LoadChangedCollidersV1 " + e.Message);
        hasError = true;
      }
      return null;
    }

    ColliderCollectionSerializer LoadChangedCollidersV1(Metadata md) {
      var json_str = md.Get("Wild_Col");
      if (string.IsNullOrEmpty(json_str)) {
        return null;
      }

      // Have we processed this version?
      if (lastV1 == json_str) {
        return null;
      }

      // Recorded before parsing, so text that throws is not parsed again; a repeat of it returns
      // null with hasError left false.
      lastV1 = json_str;
      try {
        var collidersObj = md.GetJson("Wild_Col");
        colliders = new ColliderCollectionSerializer();
        colliders.DeserializeFromJson(collidersObj);

        // Assign a new local id 
        foreach (var c in colliders.colliders) {
          // Colliders arriving with lid 0 get fresh ids one at a time, e.g. lids 0, 3, 0 become 4,
          // 3, 5.
          if (c.lid == 0) {
            c.lid = NewLocalId(colliders);
          }
        }
        return colliders;
      } catch (System.Exception e) {
        Debug.LogError("CollisionModel.LoadChangedCollidersV1 " + e.Message);
        hasError = true;
      }
      return null;
    }
  }
}
