/*
 * Records the collider collection as "Wild_Col" JSON at Start and again at End, then sends a
 * MetadataSetAction holding both strings as one undo/redo event for the content id. A snapshot is
 * null when the model or its collection is null, and End sends nothing without a content id.
 */
using Port;
using SimpleJSON;

namespace Wild {
  public class CollisionUndoModel {
    CollisionModel model;
    string contentid;
    string prevMetadata;

    public void Start(CollisionModel model, string contentid) {
      this.model = model;
      this.contentid = contentid;
      prevMetadata = GetMetadataString();
    }

    public void End() {
      if (string.IsNullOrEmpty(contentid)) return;

      var nextMetadata = GetMetadataString();

      var action = new MetadataSetAction(contentid, "GLTFX", "Wild_Col", nextMetadata, prevMetadata);
      Wildspace.Events.SendUndoRedoAction(PortSdk.Instance.port.msg, action);
    }

    private string GetMetadataString() {
      if (model == null || model.colliders == null) return null;
      var colliders_obj = model.colliders.SerializeToJson(null);
      var cad = new Metadata();
      cad.SetJson("Wild_Col", colliders_obj);
      return cad.Get("Wild_Col");
    }
  }
}
