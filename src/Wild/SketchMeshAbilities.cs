/*
 * Turns collision on a sketch mesh on and off as it is grabbed and as trigger controllers enter
 * and leave its bounds; triggerControllerEnterCount counts the controllers inside.
 */
using UnityEngine;

namespace Wild
{
	public class SketchMeshAbilities : PaintableGrabbable, IGroupable, IEnterable {
		protected SketchMeshVC sketchMeshVC;

		int triggerControllerEnterCount;

		Port.SketchMesh prop => content as Port.SketchMesh;

		// IGroupable
		public Port.Content3d groupableContent { get { return content; } }
		UnityEngine.Transform IGroupable.transform => base.transform;

		public Bounds bounds => so.GetBounds();
		public Bounds localBounds => so.localBounds;

		protected override void Awake() {
			base.Awake();

			sketchMeshVC = GetComponent<SketchMeshVC>();
		}

		public override void OnGrabDown(CursorController cursor) {
			base.OnGrabDown(cursor);
			sketchMeshVC.collisionEnabled = false;
		}

		public override void OnGrabUp(CursorController cursor) {
			base.OnGrabUp(cursor);
			// After release, collision stays on only while a controller is still inside.
			sketchMeshVC.collisionEnabled = triggerControllerEnterCount > 0;
		}

		public void OnTriggerCtrlEnterBounds(TriggerController trigger) {
			triggerControllerEnterCount++;
			sketchMeshVC.collisionEnabled = true;
		}

		public void OnTriggerCtrlExitBounds(TriggerController trigger) {
			if (triggerControllerEnterCount > 0) {
				triggerControllerEnterCount--;
				// Collision also stays off while the mesh is still being dragged.
				sketchMeshVC.collisionEnabled = triggerControllerEnterCount > 0 && !dragging;
			} else {
				// An exit with no matching enter leaves the count at zero.
				Debug.LogError("Unbalanced OnTriggerCtrlEnter/Exit calls");
			}
		}
	}
}
