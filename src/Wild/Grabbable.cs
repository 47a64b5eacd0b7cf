/*
 * Makes a collider grabbable and writes each move back into a shared collision model. Init builds
 * the lock id from the prop id and file key, so "p1" and "f2" give "p1_f2". Grabbing takes a soft
 * lock on that id and starts undo recording; releasing removes the collider from the model if it
 * was thrown, unlocks and ends the undo record. SendTransform applies a pose to the transform and
 * to the model entry with the matching local id, then pushes the change to the network under the
 * lock id.
 */
using UnityEngine;
using Port;

namespace Wild
{
    public class ColliderGrabbable : Throwable {

		private string propId = "";
		public string getpropid { get { return this.propId; } }
		public int localid { get; protected set; }
		public string lockid { get; private set; }

		private readonly CollisionUndoModel undo = new CollisionUndoModel();

		public CollisionModel model;


		public void Init(string propId, string fileKey, CollisionModel model, int localid) {
			Init();
			this.propId = propId;
			this.model = model;
			this.localid = localid;
			lockid = propId + "_" + fileKey;
		}

		
		protected override void SendTransform(Vector3 newLocalPos, Quaternion newLocalRot, Vector3 newLocalScale) {
			// Returns early until Init has supplied a model.
			if (model == null)
				return;
			transform.localPosition = newLocalPos;
			transform.localRotation = newLocalRot;
			transform.localScale = newLocalScale;
			var data = model.FindById(localid);
			// With no model entry for localid the transform still moves and the network update
			// still runs.
			if (data != null) {
				data.position = newLocalPos;
				data.rotation = newLocalRot;
				data.scale = newLocalScale;
			}
			model.UpdateNetwork(lockid, false);
		}


		public override void OnGrabDown(CursorController cursor) {
			base.OnGrabDown(cursor);
			PortSdk.Instance.port.Lock(lockid, Port.LockLevel.Soft);
			undo.Start(model, propId);
		}

		/// <summary>
		/// Removal happens before Unlock, so the lock is still held while the model is told to
		/// remove the collider.
		/// </summary>
		protected override void ReleaseObject() {
			base.ReleaseObject();
			if (throwing) {
				model.RequestRemoveById(localid, lockid);
			}
			PortSdk.Instance.port.Unlock(lockid);
			undo.End();
		}
	}
}
