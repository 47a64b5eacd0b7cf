/*
 * Tracks which members belong to named layers in one space and keeps one visibility node per layer
 * in the shared VisibilityController. Messages whose names end in the space id drive registration.
 * A layer's node is registered when its first member arrives, and the node and record are dropped
 * when the last member leaves. Groups are layers whose numbered sub-layers hang under the group's
 * node. A group with inherited layers goes through a pseudo layer record that holds its own
 * members on the group and on each listed sub-layer. Visibility changes asked for through the node
 * controller interface go to the space server, and in this class the local flag changes only when
 * UpdateSpaceLayers applies the server's refs.
 */
using Port;
using System.Collections.Generic;
using UnityEngine;
using Wild;

namespace Wild {
/// <summary>
/// Passes itself as the controller of every node it registers, so the VisibilityController calls
/// back into SetVisibility and GetVisibility with trails built here.
/// </summary>
public class LayerController : IVisibilityNodeController {
    
    /// Layer Registry maps layer_id --> LayerRecord.
    private readonly Dictionary<string,LayerRecord> layerRegistry = new Dictionary<string,LayerRecord>();

    /// Layer Group Registry maps group_id --> LayerGroupRecord.
    private readonly Dictionary<string,LayerGroupRecord> groupRegistry = new Dictionary<string,LayerGroupRecord>();

    /// Pseudo Layer Registry maps pseudo_layer_id --> PseudoLayerRecord.
    readonly Dictionary<string, PseudoLayerRecord> pseudoLayerRegistry = new Dictionary<string, PseudoLayerRecord>();

    /// <summary>
    /// Set only by Init; every handler and OnDestroy read these, so Init must run first.
    /// </summary>
    string spaceId;
    VisibilityController visibilityController;
    Port.Api port;
    
    public void Init(VisibilityController visibilityController, Port.Api api, string spaceId) {
      this.spaceId = spaceId;
      this.port = api;
      this.visibilityController = visibilityController;
      
      // Each subscription name carries the space id, so this instance only receives messages for
      // its own space; OnDestroy must remove the same names and delegates.
      port.msg.Add<LayerMemberArgs>("ws_Layers_RM_" + this.spaceId, OnRegisterLayerMember);
      port.msg.Add<string,ILayerMember>("ws_Layers_UM_" + this.spaceId, OnUnregisterLayerMember);
      
      port.msg.Add<RegisterLayerGroupArgs>("ws_LayerGrp_Reg_" + this.spaceId, OnRegisterLayerGroup);
      port.msg.Add<UnregisterLayerGroupArgs>("ws_LayerGrp_Unreg_" + this.spaceId, OnUnregisterLayerGroup);

      port.msg.Add<string, int, ILayerMember>("ws_LayerGrp_RegMember_" + this.spaceId, OnRegisterLayerGroupMember);
      port.msg.Add<string, int, ILayerMember>("ws_LayerGrp_UnregMember_" + this.spaceId, OnUnregisterLayerGroupMember);
    }

    /// <summary>
    /// Rebuilds the names from the stored spaceId, which must still equal the value given to Init
    /// or the handlers stay subscribed.
    /// </summary>
    public void OnDestroy() {
      port.msg.Remove<LayerMemberArgs>("ws_Layers_RM_" + spaceId, OnRegisterLayerMember);
      port.msg.Remove<string,ILayerMember>("ws_Layers_UM_" + spaceId, OnUnregisterLayerMember);
      port.msg.Remove<RegisterLayerGroupArgs>("ws_LayerGrp_Reg_" + spaceId, OnRegisterLayerGroup);
      port.msg.Remove<UnregisterLayerGroupArgs>("ws_LayerGrp_Unreg_" + spaceId, OnUnregisterLayerGroup);
      port.msg.Remove<string,int,ILayerMember>("ws_LayerGrp_RegMember_" + spaceId, OnRegisterLayerGroupMember);
      port.msg.Remove<string, int, ILayerMember>("ws_LayerGrp_UnregMember_" + spaceId, OnUnregisterLayerGroupMember);
    }

    private void OnRegisterLayerMember(LayerMemberArgs args) {
      // An unknown layer gets a record that is visible by default.
      LayerRecord layer = GetLayer(args.layerId, true);
      if (layer.Add(args.member)) {
        // This is the first layer member.
        Trail trail = Trail.Append(args.visibilityParent, args.layerId);
        layer.visibilityNodeTrail = trail;
        visibilityController.RegisterVisibilityNode(trail, new VisNodeArgs() {
          name = args.name,
          sortKey = args.sortKey,
          controller = this,
        });
      }
    }

    /// <summary>
    /// The node is unregistered only when a trail was stored. The record is then removed, so a
    /// later registration of the same id starts again with visibility true.
    /// </summary>
    private void OnUnregisterLayerMember(string layerId, ILayerMember member) {
      LayerRecord layer = GetLayer(layerId, true);
      if (layer.Remove(member)) {
        // This is the last layer member.
        if (layer.visibilityNodeTrail.Count > 0) {
          visibilityController.UnregisterVisibilityNode(layer.visibilityNodeTrail);
        }
        layerRegistry.Remove(layerId);
      }
    }

    #region Layer Group
    /// <summary>
    /// The group record and the group's own layer share the id. The record keeps the sub-layer
    /// names, and refCount counts every call here so UnregisterLayerGroup can drop the record on
    /// the last matching call.
    /// </summary>
    void RegisterLayerGroup(RegisterLayerGroupArgs args) {
      var gid = args.id;

      // Lookup group record.
      if (!groupRegistry.TryGetValue(gid, out LayerGroupRecord group)) {
        // Group unknown: initialize a record.
        groupRegistry[gid] = group = new LayerGroupRecord(gid, args.layerNames);
      }
      OnRegisterLayerMember(new LayerMemberArgs() {
        visibilityParent = args.visibilityParent,
        layerId = gid,
        name = args.name,
        sortKey = args.sortKey,
        member = args.member,
      });
      group.refCount++;
    }

    /// <summary>
    /// Args with a non-empty inheritedLayers array go through a shared pseudo layer; all others
    /// register the member on the group directly.
    /// </summary>
    void OnRegisterLayerGroup(RegisterLayerGroupArgs args) {
      if (args.inheritedLayers != null && args.inheritedLayers.Length > 0) {
        RegisterGroupPseudoLayer(args);
      } else {
        RegisterLayerGroup(args);
      }
    }

    /// <summary>
    /// The group's layer must already be registered, because its trail becomes the parent of the
    /// sub-layer node, and the index must be inside the name table; otherwise the call is silently
    /// ignored.
    /// </summary>
    void OnRegisterLayerGroupMember(string groupId, int layerIndex, ILayerMember member) {
      layerRegistry.TryGetValue(groupId, out LayerRecord grp);
      if (grp == null) {
        return;
      }

      groupRegistry.TryGetValue(groupId, out LayerGroupRecord gr);
      if (gr == null || gr.layerNames == null || layerIndex >= gr.layerNames.Length) {
        return;
      }

      // For group "g" and index 2 this gives layer "g_2", named layerNames[2] with sort key 2.
      var layerId = GroupMemberLayerId(groupId, layerIndex);
      OnRegisterLayerMember(new LayerMemberArgs {
        visibilityParent = grp.visibilityNodeTrail,
        layerId = layerId,
        name = gr.layerNames[layerIndex],
        sortKey = (uint)layerIndex,
        member = member,
      });
    }

    void OnUnregisterLayerGroupMember(string groupId, int layerIndex, ILayerMember member) {
      var layerId = GroupMemberLayerId(groupId, layerIndex);
      // Only the group layer is checked here, not the group record.
      if (!layerRegistry.TryGetValue(groupId, out LayerRecord grp)) {
        return;
      }

      OnUnregisterLayerMember(layerId, member);
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException when no group record exists, so this needs a
    /// matching earlier registration.
    /// </summary>
    void UnregisterLayerGroup(UnregisterLayerGroupArgs args) {
      var gid = args.id;
      if (layerRegistry.TryGetValue(gid, out LayerRecord r)) {
        OnUnregisterLayerMember(gid, args.member);
      }
      // Layer itself unregistered, remove group.
      var grp = groupRegistry[gid];
      if (--grp.refCount == 0) {
        groupRegistry.Remove(gid);
      }
    }

    void OnUnregisterLayerGroup(UnregisterLayerGroupArgs args) {
      // Callers must pass the same inheritedLayers as at registration, or the pseudo layer id will
      // not match.
      if (args.inheritedLayers != null && args.inheritedLayers.Length > 0) {
        UnregisterGroupPseudoLayer(args);
      } else {
        UnregisterLayerGroup(args);
      }
    }
    #endregion
    #region Pseudo Layer
    /// <summary>
    /// Unregisters every stored (layer id, member) pair in list order, then empties the list.
    /// </summary>
    void UnregisterPseudoLayer(PseudoLayerRecord record) {
      var layers = record.layers;
      for (int i = 0; i < layers.Count; ++i) {
        var layer = layers[i];
        OnUnregisterLayerMember(layer.layerId, layer.layerMember);
      }
      layers.Clear();
    }

    // Register a pseudo layer for the group and a inherited member on each inherited layer.
    PseudoLayerRecord RegisterGroupPseudoLayer(RegisterLayerGroupArgs args) {
      // For group "g" with inherited layers [1, 3] the id is "g_1_3", so each distinct index set
      // of a group gets its own record.
      var gid = args.id;
      var inheritedLayers = args.inheritedLayers;
      var lid = GroupPseudoLayerId(gid, inheritedLayers);
      var member = args.member;

      // Lookup group record.
      if (!pseudoLayerRegistry.TryGetValue(lid, out PseudoLayerRecord pseudoLayer)) {
        // Group unknown: initialize a record.
        pseudoLayerRegistry[lid] = pseudoLayer = new PseudoLayerRecord();
        {
          // The pseudoLayer must first register its own visibility node, so
          // we set-up a member to so.
          var pseudoLayerMember = new PseudoLayerRecord.PseudoLayerMember(pseudoLayer);
          // Entry 0 is the group-level member and entries 1..n follow inheritedLayers in order;
          // UnregisterGroupPseudoLayer depends on this by reading layers[1 + i].
          pseudoLayer.layers.Add((gid, pseudoLayerMember));

          // Swapping in the pseudo layer's member means the group is registered once per record;
          // the caller's own member is added to the record below instead.
          args.member = pseudoLayerMember;
          RegisterLayerGroup(args);

          for (int i = 0; i < inheritedLayers.Length; ++i) {
            var li = inheritedLayers[i];
            var member2 = new PseudoLayerRecord.PseudoLayerMember(pseudoLayer);
            pseudoLayer.layers.Add((GroupMemberLayerId(gid, li), member2));
            // Now register this layer member for this layer.
            OnRegisterLayerGroupMember(gid, li, member2);
          }
        }
      }
      // Each caller's member is added whether the record is new or reused; teardown happens only
      // when Remove reports the last one gone.
      pseudoLayer.Add(member);
      return pseudoLayer;
    }

    void UnregisterGroupPseudoLayer(UnregisterLayerGroupArgs args) {
      var gid = args.id;
      var inheritedLayers = args.inheritedLayers;
      var lid = GroupPseudoLayerId(gid, inheritedLayers);

      if (!pseudoLayerRegistry.TryGetValue(lid, out PseudoLayerRecord pseudoLayer)) {
        // Psudo-layer already unregistered.
        return;
      }
      // Remove layer member from pseudo layer record:
      if (pseudoLayer.Remove(args.member)) {
        // Unregister the members for this group from the inherited layers:
        for (int i = 0; i < inheritedLayers.Length; ++i) {
          var li = inheritedLayers[i];
          // Sub-layers are released before the group layer, the reverse of registration.
          OnUnregisterLayerGroupMember(gid, li, pseudoLayer.layers[1 + i].layerMember);
        }
        // Unregister this pseudo layer.
        args.member = pseudoLayer.layers[0].layerMember;
        UnregisterLayerGroup(args);
        // Unset-up all the pseudo layer control members.
        pseudoLayer.layers.Clear();
        // Removing the record lets the next registration rebuild the group and sub-layer members.
        pseudoLayerRegistry.Remove(lid);
      }
    }

    static string GroupMemberLayerId(string groupId, int layerIndex) {
      // Gives, for example, "g_2" for group "g" and index 2.
      return $"{groupId}_{layerIndex}";
    }

    static string GroupPseudoLayerId(string groupId, int[] inheritedLayers) {
      return $"{groupId}_{string.Join("_", inheritedLayers)}";
    }
    #endregion

    /// <summary>
    /// Sends one ref named by the layer id with v set to "True" or "False", the strings that
    /// bool.TryParse in UpdateSpaceLayers reads back; no completion callback is passed.
    /// </summary>
    private void SetSpaceLayerVisbility(string layerId, bool visible) {
      var metadata = new Metadata();
      metadata.Set("wtag", "layer");
      metadata.Set("v", visible.ToString());

      var update = new SpaceUpdate(spaceId);
      update.SetRef(new Ref(layerId, metadata));

      port.UpdateAtomicContent(update, null);
    }

    public void UpdateSpaceLayers(SpaceUpdate upd) {
      var refs = upd.refs;
      for (int i = 0, l = refs.Count; i < l; ++i) {
        var r = refs[i];
        bool visible;
        // Refs are not filtered by wtag: any ref whose v parses is treated as a layer, and refs
        // without a valid v are skipped.
        if (bool.TryParse(r.metadata.Get("v"), out visible)) {
          // An unknown layer is created already holding the server value, so it needs no node
          // update and its first member will see that state.
          LayerRecord layer = GetLayer(r.name, visible);
          if (layer.visible != visible) {
            layer.visible = visible;
            if (layer.visibilityNodeTrail.Count > 0) {
              visibilityController.UpdateVisibilityNode(layer.visibilityNodeTrail, visible);
            }
          }
        }
      }
    }

    void SetLayerVisibility(string layerId, bool visible) {
      // The indexer throws for an unregistered layer. Local state is left unchanged here and waits
      // for the server's update to come back through UpdateSpaceLayers.
      if (layerRegistry[layerId].visible != visible) {
        // Update space server.
        SetSpaceLayerVisbility(layerId, visible);
      }
    }

    LayerRecord GetLayer(string layerId, bool defaultVis) {
      LayerRecord r;
      if (!layerRegistry.TryGetValue(layerId, out r)) {
        layerRegistry[layerId] = r = new LayerRecord(layerId, defaultVis);
      }
      return r;
    }

    #region IVisibilityNodeController
    public void SetVisibility(Trail trail, bool visible) {
      string layerName = trail.Path[trail.Count - 1];
      SetLayerVisibility(layerName, visible);
    }

    public bool GetVisibility(Trail trail) {
      string layerName = trail.Path[trail.Count - 1];
      // Asking about an unknown layer creates a record that is visible by default.
      return GetLayer(layerName, true).visible;
    }

    #endregion
  }
}
