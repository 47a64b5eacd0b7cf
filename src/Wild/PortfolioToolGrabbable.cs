/*
 * Push button for tools in the portfolio. A grab selects the tool one frame later. Pushing the
 * cursor in along the button's local z presses it down to pushDepth and selects once per press. On
 * cursor exit the button returns to its rest position, animated if it was raised, and cursor enter
 * plays a short raise animation that changes the upper limit of the press.
 */
using Port;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
	public class PortfolioToolGrabbable : PortfolioItemGrabbable
    {
        /// <summary>
        /// Rest position, taken from the local position in Awake.
        /// </summary>
        Vector3 resetPos;
        /// <summary>
        /// Upper limit for the pushed z; HoverAnimation changes it.
        /// </summary>
        private float hoverOffset = .01f;
        ToolVC toolVC;
        public AnimationCurve animCurve;
        /// <summary>
        /// Set on the first deferred select and not reset in this class; after that,
        /// ResetPushPosition always snaps.
        /// </summary>
        bool triggerSelected = false;

        protected override void Awake()
        {
            toolVC = GetComponentInChildren<ToolVC>();
            resetPos = transform.localPosition;
        }
		public override void OnGrabDown(CursorController cursor)
		{
			if(isActiveAndEnabled)
			{
				// Selection waits for the end of the frame; a disabled object skips it, because it
				// cannot run coroutines.
				StartCoroutine(DeferredSelect());
			}
		}

		public IEnumerator DeferredSelect()
		{
			yield return new WaitForEndOfFrame();
			triggerSelected = true;
			StartSelection();
		}

        private void StartSelection() {
            Select();
        }

        protected override void UpdatePushPosition() {
            if (!canPush || dragging || currentCursor == null) {
                readyToPush = true;
                return;
            }
            // Cursor depth in the parent's space, clamped to between -pushDepth and hoverOffset.
            // For example, with pushDepth 0.02 a cursor at z -0.03 clamps to -0.02, which selects.
            float flatZ = grabTransform.parent.InverseTransformPoint(currentCursor.transform.position).z;
            Vector3 newPos = grabTransform.localPosition;
            newPos.z = Mathf.Clamp(flatZ, -pushDepth, hoverOffset);
            // readyToPush makes one press select once; it is set again when z returns to exactly
            // 0, or when the cursor or push is gone.
            if (readyToPush && newPos.z <= -pushDepth) {
                readyToPush = false;
                Select();
                return;
            }
            if (newPos.z == 0) {
                readyToPush = true;
            }
            UpdatePosition(newPos);
        }

        protected override void ResetPushPosition() {
            if (dragging || currentCursor == null) {
                return;
            }
            
            // Animates back only when the button is above its rest depth and not yet selected by a
            // grab; otherwise it snaps.
            if((grabTransform.localPosition.z - resetPos.z) > 0 && !triggerSelected) {
                if (isActiveAndEnabled) {
                    StartCoroutine(ResetAnimation());
                }
            } else {
                UpdatePosition(resetPos);
            }
        }
        IEnumerator ResetAnimation() {
			
            // Each fixed step moves 20% of the remaining distance until it is within 0.001 above
            // the rest depth, then snaps the rest of the way.
            while(grabTransform.localPosition.z > (resetPos.z + .001f)) {
                UpdatePosition(Vector3.Lerp(grabTransform.localPosition, resetPos, .2f));

                yield return new WaitForFixedUpdate();
            }
            grabTransform.localPosition = resetPos;
        }

        IEnumerator HoverAnimation() {
            float hoverHeight = .014f;

			// Ten frames with t from 0.1 to 1.0. For example, if the curve gives 1 at the end,
			// hoverOffset ends at 0.014.
			int t = 1;
			while (t <=  10)
			{
				hoverOffset = animCurve.Evaluate(t/10f) * hoverHeight;
				yield return null;
				t++;
			}
        }

        public override bool OnCursorEnter(CursorController cursor)
        {
            // Started by name, so it could also be stopped by name.
            StartCoroutine("HoverAnimation");
            if (toolVC != null) {
                toolVC.ShowToolLabel(true);
            }
            return base.OnCursorEnter(cursor);
        }

        public override bool OnCursorExit(CursorController cursor)
        {
            if (toolVC != null) {
                toolVC.ShowToolLabel(false);
            }
            // Leaving resets the press even if the cursor left while the button was pushed in.
            ResetPushPosition();
            return base.OnCursorExit(cursor);
        }


    }
}
