/*
 * Lets a camera object be grabbed, moved and scaled. When fovGesture is set, a two-hand scale
 * gesture changes the camera's field of view instead of its size. The snapshot button asks for a
 * photo. A finished drag becomes an undoable move that also requests a new viewpoint thumbnail.
 * The paint members report white with no material and paint nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild {
	public class CameraAbilities : SpaceObjectGrabbable, IGroupable, IPaintable {
		[SerializeField]
		private CameraVC cameraVC;

		/// <summary>
		/// Limits applied to the field of view produced by the gesture.
		/// </summary>
		private const float fovMin = 2f, fovMax = 90f;

		private Port.Camera cameraObject => content as Port.Camera;

		private float startFOV;

		/// <summary>
		/// Read only when a scale gesture begins. fovScale records which mode was chosen, so the
		/// update and stop steps follow the same path even if fovGesture changes mid-gesture.
		/// </summary>
		public bool fovGesture = false;
		private bool fovScale = false;
		Port.Content3d IGroupable.content {
			get {
				return content;
			}
		}
		/// <summary>
		/// Uses the link content when there is one, otherwise the camera content itself.
		/// </summary>
		public Port.Content3d groupableContent
		{
			get
			{
				return link != null ? link : content;
			}
		}
		Bounds IGroupable.bounds
		{
			get
			{
				return so.GetBounds();
			}
		}
		Transform IGroupable.transform
		{
			get
			{
				return transform;
			}
		}

		protected override void Awake() {
			GetComponentInChildren<CameraSwitchable>().OnPress += OnSnapshotButtonPress;
			base.Awake();
		}

		protected override void OnDestroy() {
			cameraVC.SnapshotButton.GetComponent<CameraSwitchable>().OnPress -= OnSnapshotButtonPress;
			base.OnDestroy();
		}


		protected override Port.Content3dUpdate AllocTransformUpdate(string contentId) {
			return new Port.CameraUpdate(contentId);
		}

		/// <summary>
		/// Records the starting field of view and the distance between the two cursors in
		/// grabTransform's local space.
		/// </summary>
		protected override void StartScale() {
			if (fovGesture) {
				fovScale = true;
				startFOV = cameraVC.GetCurrentFOV();

				scaleStartLocalDistance = Vector3.Distance(grabTransform.InverseTransformPoint(currentCursor.transform.position), grabTransform.InverseTransformPoint(partnerCursor.transform.position));
			} else {
				base.StartScale();
			}
		}

		protected override void UpdateScale() {
			if (fovScale) {
				var d = Vector3.Distance(grabTransform.InverseTransformPoint(currentCursor.transform.position), grabTransform.InverseTransformPoint(partnerCursor.transform.position));
				// A positive value means the hands have spread since the gesture started.
				SetFOVGesture(d - scaleStartLocalDistance);
			} else {
				base.UpdateScale();
			}
		}
		
		protected override void StopScale() {
			if (fovScale) {
				fovScale = false;
			} else {
				base.StopScale();
			}
		}

		/// <summary>
		/// Example: startFOV 60 with an offset of 0.2 gives 60 - 20 = 40. An offset of 0.7 gives
		/// -10, which is clamped to 2. Spreading the hands therefore narrows the view.
		/// </summary>
		public void SetFOVGesture(float offset) {
			var fov = startFOV - offset * 100;
			fov = Mathf.Clamp(fov, fovMin, fovMax);

			// Only the settings are set on this update, and they are copied from the current
			// camera settings.
			var update = new Port.CameraUpdate(content.id);

			// Do NOT touch any settings but this ...
			var settings = new Port.CameraSettings(cameraObject.settings);
			
			settings.FOV = fov;

			update.settings = settings;

			port.UpdateContent(update);
		}

		/// <summary>
		/// Sends the photo request over messaging and notifies the crowd so the photo effect can
		/// play.
		/// </summary>
		private void OnSnapshotButtonPress(Switchable sender) {
			port.msg.Send("ws_TakePhoto", content.id);
			port.NotifyCrowd("ws_PhotoEffect", content.id);
		}

		public Color currentColor {
			get {
				return Color.white;
			}
		}

		public string currentMaterialId {
			get {
				return "";
			}
		}

		public List<PaintResults> Paint(Color color, string materialId) {
			return new List<PaintResults>();
		}

		public Port.ContentPainted paintContent {
			get {
				return null;
			}
		}

		/// <summary>
		/// Undoable camera move. When the thumbnail request finishes, its ref is written into
		/// newUpdate, so Redo restores the new thumbnail as well.
		/// </summary>
		private class CameraMoveAction : UndoRedoAction {
			private readonly string id;
			private readonly Port.Content3dUpdate oldUpdate;
			private readonly Port.Content3dUpdate newUpdate;
			private readonly AsyncJob<string> thumbnailUpdateRequest;
			
			public override string friendlyName {
				get {
					return "Camera Move";
				}
			}

			public CameraMoveAction(string id, Port.Content3dUpdate oldUpdate, Port.Content3dUpdate newUpdate, AsyncJob<string> thumbnailUpdateRequest) {
				AddActionType(id, Wildspace.Actions.TRANSFORMATION);
				this.id = id;
				this.oldUpdate = oldUpdate;
				this.newUpdate = newUpdate;
				this.thumbnailUpdateRequest = thumbnailUpdateRequest;
				if (thumbnailUpdateRequest != null) {
					thumbnailUpdateRequest.OnFinished += OnThumbnailUpdateFinished;
				}
			}
			
			/// <summary>
			/// Acts only on Finished status; any other outcome leaves newUpdate without a new
			/// thumbnail ref.
			/// </summary>
			void OnThumbnailUpdateFinished(AsyncJob<string> job) {
				if (job.status == AsyncJob<string>.Status.Finished) {
					string newPropId = job.result;
					
					Port.Ref newThumbnail = new Port.Ref("thumbnail");
					newThumbnail.metadata.Set("wtag", "thumbnail");
					newThumbnail.metadata.Set("wref", newPropId);
					
					newUpdate.SetRef(newThumbnail);
				}
			}
			
			/// <summary>
			/// Cancels a still-pending thumbnail request before restoring the start transform and
			/// its thumbnail ref.
			/// </summary>
			public override void Undo() {
				if (thumbnailUpdateRequest != null) {
					thumbnailUpdateRequest.Cancel();
				}
				this.UpdateContent(oldUpdate);
			}
			
			public override void Redo() {
				this.UpdateContent(newUpdate);
			}
			
			private void UpdateContent(Port.Content3dUpdate update) {
				port.UpdateAtomicContent(update);
			}
		}

		/// <summary>
		/// Drops any pending thumbnail request for this camera; a new one is requested when the
		/// drag's undo action is created.
		/// </summary>
		public override void OnGrabDown(CursorController cursor) {
			cursor.device.room?.space?.CancelViewpointThumbnailUpdate(content.id);
			base.OnGrabDown(cursor);
		}

		/// <summary>
		/// Copies the current thumbnail ref into the start update, so undoing a move restores the
		/// old thumbnail.
		/// </summary>
		protected override Port.Content3dUpdate GetStartTransformUpdate() {
			var res =  base.GetStartTransformUpdate();

			var r = this.content.FindRefByTag("thumbnail");

			if (r != null) {
				res.SetRef(r);
			}
			return res;
		}

		/// <summary>
		/// Without a space controller, the base action is used and no thumbnail request is made.
		/// </summary>
		protected override UndoRedoAction CreateDragUndoRedoAction(CursorController cursor) {
			var spaceController = cursor.device.room?.space;

			if (spaceController) {
				string id = content.id;
				return new CameraMoveAction(id,
					GetStartTransformUpdate(),
					GetCurrentTransformUpdate(),
					spaceController.RequestViewpointThumbnailUpdate(id));
			} else {
				Debug.LogWarning($"No SpaceController for {cursor.device}", cursor.device);
				return base.CreateDragUndoRedoAction(cursor);
			}
		}
	}
}
