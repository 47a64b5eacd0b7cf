/*
 * Turns trigger hits on a cursor into input events and sends them through the port messenger to
 * the input route of the tool's device. It also copies cursor state changes received under
 * "ws_CursorState" into a serializer. Init must run before any event handling, because it sets the
 * tool that supplies the route, and it registers the state handler that OnDestroy removes. Lock
 * only suppresses collision events; ray-hit updates are still sent.
 */
using Port;
using UnityEngine;
using System;
using System.Runtime.CompilerServices;

namespace Wild {

public class CursorController : TriggerController {

	/// <summary>
	/// Holds the cursor state as an int cast of Cursor.State, written by UpdateState.
	/// </summary>
	public readonly CursorSerializer data = new CursorSerializer();

	/// <summary>
	/// Reused across calls: Update and Refresh report whether the stored hit changed, and only then
	/// is this same instance sent.
	/// </summary>
	private RayHitInputEvent rayHitInputEvent = new RayHitInputEvent();

	private bool _locked = false;

        public bool isLocked
        {
            get { return _locked; }
        }

	private string InputRoute {
		get {
			return tool.device.InputRoute;
		}
	}
	public float triggerValue = 0;
  public ToolController tool { get; private set; }

	public void Init(ToolController tool) {
		base.Init(tool.device.player, tool.device);
		this.tool = tool;
		transform.localScale = Vector3.one;
		port.msg.Add<Cursor.State>("ws_CursorState", this.UpdateState);
	}

	protected override void OnDestroy() {
		port.msg.Remove<Cursor.State>("ws_CursorState", this.UpdateState);
		base.OnDestroy();
	}

	/// <summary>
	/// Skips the write when the incoming state already matches, so repeated identical messages
	/// leave data untouched.
	/// </summary>
	public void UpdateState(Cursor.State newState) {
		if (data.state == (int) newState) {
			return;
		}

		data.state = (int) newState;
	}

	public void Lock() {
		_locked = true;
	}

	public void Unlock() {
		_locked = false;
	}

	protected override void HandleEvent(IAbility f, Triggerable c, InputEvent.Action a, RaycastHit? hitInfo)
        {
            // While locked, or once the tool has no device, collision events are dropped;
            // SetRayHitTarget and RefreshRayHitTarget do not check this flag.
            if (_locked || tool.device == null)
            {
                return;
            }

		if (!IsValid(f)) {
			return;
		}

		// A new event object is built for each collision, unlike the single reused ray-hit event.
		var evt = new CollisionInputEvent(f, c, a, hitInfo);
		port.msg.Send<InputEvent, VR.DeviceType>(InputRoute, evt, VR.DeviceType.None);
	}

	protected override void SetRayHitTarget(ColliderData colliderData, RaycastHit? hit) {
		if (rayHitInputEvent.Update(hit, colliderData)) {
			port.msg.Send<InputEvent, VR.DeviceType>(InputRoute, rayHitInputEvent, VR.DeviceType.None);
		}
	}

	protected override void RefreshRayHitTarget() {
		base.RefreshRayHitTarget();
		if (rayHitInputEvent.Refresh()) {
			port.msg.Send<InputEvent, VR.DeviceType>(InputRoute, rayHitInputEvent, VR.DeviceType.None);
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	static private bool IsValid(IAbility f) {
		if (f == null) {
			return false;
		}

		if ((f as UnityEngine.Object) == null) {
			return false;
		}

		return true;
	}
}
}
