/*
 * Shows one box collider of a space object and keeps it in step with its serialized data. Init
 * must run first: it stores the owner and collision model, turns on the line bounds and/or the
 * solid mesh according to the view flags, sets up the sibling ColliderGrabbable with the owner's
 * id, file key and the data's lid, then applies the data. SetTo later rebinds the same view to
 * another model and data. UpdateData copies position, scale and rotation into the local transform.
 * Enabling or disabling the component switches the BoxCollider with it.
 */
using System;
using Port;
using UnityEngine;
using Color = UnityEngine.Color;

namespace Wild {
	public class ColliderVC : VCComponent {

		/// <summary>
		/// Bits combine: Lines | Solid (value 3) turns on both the bounding-box lines and the mesh
		/// renderer.
		/// </summary>
		[Flags] public enum ViewMode {
			Lines = 1 << 0,
			Solid = 1 << 1
		}

		private SpaceObjectVC owner;

		private BoxCollider box;
		private BoundingBoxVisualization bounds;


		private CollisionModel model;

		public ColliderGrabbable grabbable { get; protected set; }

		/// <summary>
		/// Write-only; does nothing unless Init was given the Lines flag, because bounds is only
		/// looked up in that case.
		/// </summary>
		public Color color {
			set {
				if (bounds) bounds.boxColor = value;
			}
		}


		public void Init(SpaceObjectVC owner, CollisionModel model, ColliderSerializer data, ViewMode viewModeFlags) {
			Init(owner.space);

			this.owner = owner;
			this.model = model;
			box = GetComponent<BoxCollider>();

			if ((viewModeFlags & ViewMode.Lines) != 0) {
				bounds = GetComponentInChildren<BoundingBoxVisualization>(true);
				bounds.enabled = true;
			}
			if ((viewModeFlags & ViewMode.Solid) != 0) {
				var renderer = GetComponentInChildren<MeshRenderer>(true);
				renderer.enabled = true;
			}

			grabbable = GetComponent<ColliderGrabbable>();
			grabbable.Init(owner.id, owner.fileKey, model, data.lid);

			UpdateData(data);
		}

		/// <summary>
		/// Relies on Init having run, since it reuses owner and grabbable.
		/// </summary>
		public void SetTo(CollisionModel model, ColliderSerializer data) {
			this.model = model;
			grabbable.Init(owner.id, owner.fileKey, model, data.lid);
			UpdateData(data);
		}

		public void SetData(CollisionModel model) {
			grabbable.model = model;
		}

		/// <summary>
		/// If the collider is still being thrown when this view ends, the model is asked to remove
		/// it by local id and lock id.
		/// </summary>
		public void Ending() {
			if (grabbable != null && grabbable.throwing) {
				model.RequestRemoveById(grabbable.localid, grabbable.lockid);
			}
		}


		public override void UpdateData(ISerializer newData) {
			base.UpdateData(newData);
			// An explicit cast: a serializer of another type throws here, while null passes
			// through and is handled below.
			var data = (ColliderSerializer)newData;
			// While thrown, the grabbable moves the transform itself, so incoming data must not
			// overwrite that pose.
			if (data == null || grabbable.throwing)
				return;
			transform.localPosition = data.position;
			transform.localScale = data.scale;
			transform.localRotation = data.rotation;
		}


		public void OnEnable() {
			if (box) {
				box.enabled = true;
			}
		}

		public void OnDisable() {
			if (box) {
				box.enabled = false;
			}
		}

	}
}
