/*
 * Turns horizontal drags on the portfolio strip into scroll commands on a per-person channel.
 * StartDrag resets the shared state and lastX. Moving more than kScrollLockDist in x from the
 * start sets SCROLLING, which makes the item grabbable give up its grab. An item that has claimed
 * ITEM state makes this grab cancel instead. Init must run before any command is sent.
 */
using UnityEngine;

using Port;
using Port.Msg;


namespace Wild {
	public class PortfolioScrollable : Grabbable {
		private const float kScrollLockDist = 0.04f;


		public enum ScrollState {
			NONE,
			SCROLLING,
			ITEM,
		}

		[System.NonSerialized]
		public ScrollState state;


		private Router.Channel<Portfolio.ScrollCmd> scrollCmdChannel;

		private float lastX;


		public void Init(string personId) {
			scrollCmdChannel = port.msg.GetChannel<Portfolio.ScrollCmd>(
				Portfolio.GetEventKey(personId, Portfolio.Events.SCROLL_CMD)
			);
		}

		protected override void StartDrag() {
			base.StartDrag();

			state = ScrollState.NONE;
			lastX = startPos.x;
		}

		protected override void StopDrag(bool cancel = false) {
			float v = 0;
			if (!cancel) {
				// The cursor device's velocity in local x is sent for a fling; a cancelled drag
				// sends 0.
				v = transform.InverseTransformVector(currentCursor.tool.device.velocity).x;
			}
			var sc = new Portfolio.ScrollCmd(Portfolio.ScrollCmdType.DragStop, v);
			scrollCmdChannel.Send(sc);

			base.StopDrag(cancel);

			state = ScrollState.NONE;
		}

		protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale) {
			// Example: start x 0 and new x 0.05 switches to SCROLLING. Each frame then sends the x
			// change since the previous frame, not since the start.
			if (Mathf.Abs(startPos.x - newPos.x) > kScrollLockDist) {
				state = ScrollState.SCROLLING;
			}

			if (state == ScrollState.ITEM) {
				CancelGrab();
				return;
			}

			if (dragging) {
				var delta = newPos.x - lastX;
				lastX = newPos.x;

				var sc = new Portfolio.ScrollCmd(Portfolio.ScrollCmdType.Drag, delta);
				scrollCmdChannel.Send(sc);
			}
		}

		public void ScrollForwardDown() {
            scrollCmdChannel.Send(new Portfolio.ScrollCmd(Portfolio.ScrollCmdType.PageForwardDown));
		}

		public void ScrollForwardUp() {
            scrollCmdChannel.Send(new Portfolio.ScrollCmd(Portfolio.ScrollCmdType.PageForwardUp));
		}

		public void ScrollBackwardsDown() {
            scrollCmdChannel.Send(new Portfolio.ScrollCmd(Portfolio.ScrollCmdType.PageBackwardsDown));
		}

		public void ScrollBackwardsUp() {
            scrollCmdChannel.Send(new Portfolio.ScrollCmd(Portfolio.ScrollCmdType.PageBackwardsUp));
		}
	}
}
