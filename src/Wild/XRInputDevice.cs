/*
 * Adapts one Unity XR InputDevice, a head or a hand as set by the serialized device type, into
 * pose data and discrete input events. A manager hands it a device through DeviceConnected, which
 * picks settings by subsystem id: a pose adjustment, whether velocity comes from position deltas,
 * the eye-coordinate frame, haptic scaling and a controller reader. Each frame, QueryTrackingState
 * refreshes the pose fields behind the public properties. SendInputEvents reads the controller
 * state and passes it through edge-detecting monitors that publish to the channel opened in Start.
 * DeviceDisconnected clears the device, after which Rumble and SendInputEvents do nothing and the
 * eye query returns false.
 */
using System;
using UnityEngine;
using UnityEngine.XR;
using static Wild.VR;
using DeviceType = Wild.VR.DeviceType;

using System.Diagnostics;
using static Port.Msg.Router;

namespace Wild
{

public class XRInputDevice : MonoBehaviour, ITrackedDevice
{
	[SerializeField]
	private DeviceType deviceType;
	public DeviceType type => deviceType;

	public Role role { get; set; }

	public bool online => device.isValid;

	public bool validPose => validPoseValue;
	private Vector3 positionValue;
	private Vector3 velocityValue;
	private Quaternion rotationValue;
	private Vector3 angularVelocityValue;
	private TrackingObservables validObservables;
	private bool validPoseValue;

	private InputDevice device;

	/// <summary>
	/// When set, velocity is computed from consecutive adjusted positions and elapsed Stopwatch
	/// ticks instead of being read from the device. lastPositionValue and lastSampleTimestamp serve
	/// only that path.
	/// </summary>
	bool deriveVelocity;
	Vector3 lastPositionValue;
	long lastSampleTimestamp;

	public bool ignoreTransform => false;

	public Vector3 position => positionValue;
	public Vector3 velocity => velocityValue;
	public Vector3 angularVelocity => angularVelocityValue;
	public Vector3 forward => rotation * Vector3.forward;
	public Quaternion rotation => rotationValue;


	// Transformations from device space to canonical controller space.
	TR trackingAdjustment;
	/// <summary>
	/// When false, TryGetHeadRelativeEyeTransforms also undoes the head rotation on the eye
	/// offsets. When true, the offsets are returned after only the head position is subtracted.
	/// </summary>
	bool eyeCoordsInHeadRotationFrame;
	bool supportsHapticImpulseDuration;
	float hapticAmountScale = 1;

	/// <summary>
	/// Left null for the head and whenever DeviceConnected creates no reader, which makes
	/// SendInputEvents return early.
	/// </summary>
	XRInputVRController vrController;

	string inputEventRoute;
	Channel<InputEvent, DeviceType> inputEventChannel;

	// controller-specific tracking tunings
	static readonly TR OculusTrackedControllerAdjustment =
		new TR(){
			translation = new Vector3(-0.0093f, -0.0044f, 0.0335f),
			rotation = Quaternion.Euler(-8.986f, 0f, 0f)
		};

	static readonly TR PicoNeo2TrackedControllerAdjustment =
		new TR(){
			translation = new Vector3(0f, 0.0358f, 0.0626f),
			rotation = Quaternion.Euler(-5.427f, 0f, 0f)
		};

	/// <summary>
	/// Dead zones are set per monitor. The primary axis zeroes each component below 0.07, the
	/// trigger counts as pressed from 0.15 and the grip from 0.7, all in absolute value.
	/// </summary>
	Axis2EventMonitor primaryAxisMonitor
		= new Axis2EventMonitor(InputEvent.Source.Trackpad, 0.07f);
	Axis1EventMonitor triggerAxisMonitor
		= new Axis1EventMonitor(InputEvent.Source.Trigger, 0.15f);
	Axis1EventMonitor gripAxisMonitor
		= new Axis1EventMonitor(InputEvent.Source.Grip, 0.7f);
	KeyEventMonitor trackpadPressMonitor
		= new KeyEventMonitor(InputEvent.Source.Trackpad);
	KeyEventMonitor menuPressMonitor
		= new KeyEventMonitor(InputEvent.Source.Menu);
	/// <summary>
	/// Turns a primary-axis deflection of length 0.9 or more into trackpad key events. Used only
	/// when emulateTrackpadPressOnBoundary is set.
	/// </summary>
	Axis2DToKeyEventMonitor emulatedTrackpadPressMonitor
		= new Axis2DToKeyEventMonitor(InputEvent.Source.Trackpad, 0.9f);
	bool emulateTrackpadPressOnBoundary;


	/// <summary>
	/// Records which tracking reads succeeded on the last query. Each successful read ORs in its
	/// bit.
	/// </summary>
	[Flags]
	enum TrackingObservables
	{
		None            = 0,
		Position        = 1 << 0,
		Rotation        = 1 << 1,
		Velocity        = 1 << 2,
		AngularVelocity = 1 << 3
	}

	[Flags]
	public enum VRControllerInputs
	{
		None = 0,
		PrimaryAxis = 1 << 0,
		TriggerAxis = 1 << 1,
		GripAxis = 1 << 2,
		PrimaryAxisButton = 1 << 3,
		MenuButton = 1 << 4,

		All = PrimaryAxis | TriggerAxis | GripAxis | PrimaryAxisButton | MenuButton
	}

	public struct VRControllerState
	{
		public Vector2 primaryAxis;
		public float triggerAxis;
		public float gripAxis;
		public bool primaryAxisButton;
		public bool menuButton;
	}


	abstract class EventMonitor
	{
		protected abstract InputEvent inputEvent { get; }

		/// <summary>
		/// Steps the monitor's event through Empty/Up, then Down, HeldDown, Up, and tells the
		/// caller whether to send. For inputs true, true, true, false, false it yields Down,
		/// HeldDown, HeldDown, Up and then nothing. Because true is returned on every down frame,
		/// HeldDown is sent again each frame while the input is held.
		/// </summary>
		protected bool UpdateAction(bool down)
		{
			var evt = inputEvent;
			var action = evt.action;
			if (down)
			{
				if (action == InputEvent.Action.Empty || action == InputEvent.Action.Up)
					evt.action = InputEvent.Action.Down;
				else if (action == InputEvent.Action.Down)
					evt.action = InputEvent.Action.HeldDown;
				return true;
			}

			if (action == InputEvent.Action.Down || action == InputEvent.Action.HeldDown)
			{
				evt.action = InputEvent.Action.Up;
				return true;
			}

			return false;
		}
	}

	abstract class EventMonitor<T> : EventMonitor
	{
		public abstract void Update(Channel<InputEvent, DeviceType> channel, T value, DeviceType deviceType);
	}

	class Axis1EventMonitor : EventMonitor<float>
	{
		readonly Axis1InputEvent axisEvent;
		readonly float deadZone;

		protected override InputEvent inputEvent => axisEvent;

		public Axis1EventMonitor(InputEvent.Source source, float deadZone)
		{
			this.deadZone = deadZone;
			axisEvent = new Axis1InputEvent(source, InputEvent.Action.Empty, 0f);
		}

		/// <summary>
		/// The raw value is stored even inside the dead zone, so the Up event carries the released
		/// value. With a dead zone of 0.15, 0.1 counts as released and -0.2 as down.
		/// </summary>
		bool UpdateValue(float value)
		{
			axisEvent.value = value;
			var down = Mathf.Abs(value) >= deadZone;
			return UpdateAction(down);
		}

		public override void Update(Channel<InputEvent, DeviceType> channel, float value, DeviceType deviceType)
		{
			if (UpdateValue(value))
				channel.Send(axisEvent, deviceType);
		}
	}

	class Axis2EventMonitor : EventMonitor<Vector2>
	{
		readonly Axis2InputEvent axisEvent;
		readonly float deadZone;

		protected override InputEvent inputEvent => axisEvent;

		public Axis2EventMonitor(InputEvent.Source source, float deadZone)
		{
			this.deadZone = deadZone;
			axisEvent = new Axis2InputEvent(source, InputEvent.Action.Empty, 0f, 0f);
		}

		bool UpdateValue(Vector2 value)
		{
			// Each component is zeroed on its own. With 0.07, (0.05, 0.5) becomes (0, 0.5) and
			// counts as down, while (0.05, 0.06) becomes zero and counts as released.
			value.x = Mathf.Abs(value.x) < deadZone ? 0f : value.x;
			value.y = Mathf.Abs(value.y) < deadZone ? 0f : value.y;
			axisEvent.value = value;
			var down = value.x != 0f || value.y != 0f;
			return UpdateAction(down);
		}

		public override void Update(Channel<InputEvent, DeviceType> channel, Vector2 value, DeviceType deviceType)
		{
			if (UpdateValue(value))
				channel.Send(axisEvent, deviceType);
		}
	}

	class KeyEventMonitor : EventMonitor<bool>
	{
		KeyInputEvent keyEvent;

		protected override InputEvent inputEvent => keyEvent;

		public KeyEventMonitor(InputEvent.Source source)
		{
			keyEvent = new KeyInputEvent(source, InputEvent.Action.Empty);
		}

		bool UpdateValue(bool val)
		{
			return UpdateAction(val);
		}

		public override void Update(Channel<InputEvent, DeviceType> channel, bool val, DeviceType deviceType)
		{
			if (UpdateValue(val))
				channel.Send(keyEvent, deviceType);
		}
	}

	class Axis2DToKeyEventMonitor : EventMonitor<Vector2>
	{
		KeyInputEvent keyEvent;
		float thresholdSquared;

		protected override InputEvent inputEvent => keyEvent;

		public Axis2DToKeyEventMonitor(InputEvent.Source source, float threshold)
		{
			// Squared once so UpdateValue can compare sqrMagnitude without a square root. 0.9
			// becomes 0.81, so (0.7, 0.7) with 0.98 is down and (0.6, 0.6) with 0.72 is not.
			thresholdSquared = threshold * threshold;
			keyEvent = new KeyInputEvent(source, InputEvent.Action.Empty);
		}

		bool UpdateValue(Vector2 val)
		{
			return UpdateAction(val.sqrMagnitude >= thresholdSquared);
		}

		public override void Update(Channel<InputEvent, DeviceType> channel, Vector2 val, DeviceType deviceType)
		{
			if (UpdateValue(val))
				channel.Send(keyEvent, deviceType);
		}
	}


	void Start()
	{
		// The route ends with the integer value of the device type, so each type gets its own
		// channel. This must run before SendInputEvents uses inputEventChannel.
		inputEventRoute = "ws_input_" + (int)type;
		inputEventChannel = Wild.PortSdk.Instance.port.msg.GetChannel<InputEvent, DeviceType>(inputEventRoute);
	}

	public void Rumble(float amount = 500)
	{
		if (!device.isValid)
		{
			return;
		}
		// The amplitude sent on channel 0 is amount × scale / 3000. The default 500 gives about
		// 0.167, or about 0.333 with a scale of 2. The duration is 0.05 s where impulse duration
		// is marked as supported and 1 s otherwise.
		device.SendHapticImpulse(0, amount * hapticAmountScale / 3000, supportsHapticImpulseDuration ? 0.05f : 1f);
	}


	/// <summary>
	/// Fields that the chosen case doesn't assign keep their current values; for example,
	/// hapticAmountScale changes in just one case.
	/// </summary>
	public void DeviceConnected(InputDevice device)
	{
		this.device = device;
		var subsystemDescriptor = device.subsystem.SubsystemDescriptor;
		switch (subsystemDescriptor.id)
		{
			case "PicoXR Input":
				if (type == DeviceType.Hand1 || type == DeviceType.Hand2)
				{
					vrController = new Wild.PXR_XRInputVRInputController(device);
					trackingAdjustment = PicoNeo2TrackedControllerAdjustment;
					emulateTrackpadPressOnBoundary = true;
				}
				else
					trackingAdjustment = TR.identity;

				deriveVelocity = true;
				eyeCoordsInHeadRotationFrame = true;
				supportsHapticImpulseDuration = true;
				hapticAmountScale = 2f;
				break;

			case "OpenVR Input":
				if (type == DeviceType.Hand1 || type == DeviceType.Hand2)
				{
					var openVR_vrController = new Wild.OpenVR_XRInputVRController(device);
					vrController = openVR_vrController;
					// Boundary press emulation is turned on only when this controller reports a
					// thumbstick as its primary axis.
					emulateTrackpadPressOnBoundary = openVR_vrController.primaryAxisType == XRManager.ControllerAxis.Thumbstick;
				}
				trackingAdjustment = TR.identity;
				deriveVelocity = false;
				eyeCoordsInHeadRotationFrame = true;
				supportsHapticImpulseDuration = true;
				break;
				
			case "oculus input":
				if (type == DeviceType.Hand1 || type == DeviceType.Hand2)
				{
					vrController = new XRInputVRController(device);
					trackingAdjustment = OculusTrackedControllerAdjustment;
					// The second hand mirrors the offset on x, so (-0.0093, -0.0044, 0.0335)
					// becomes (0.0093, -0.0044, 0.0335).
					if (type == DeviceType.Hand2)
						trackingAdjustment.translation = Vector3.Scale(
							trackingAdjustment.translation, new Vector3(-1, 1, 1));

					emulateTrackpadPressOnBoundary = true;
				}
				else
					trackingAdjustment = TR.identity;

				deriveVelocity = false;
				eyeCoordsInHeadRotationFrame = false;
				supportsHapticImpulseDuration = true;
				break;

			default:
				if (type == DeviceType.Hand1 || type == DeviceType.Hand2)
				{
					vrController = new XRInputVRController(device);
					emulateTrackpadPressOnBoundary = true;
				}
				trackingAdjustment = TR.identity;
				deriveVelocity = false;
				eyeCoordsInHeadRotationFrame = false;
				supportsHapticImpulseDuration = true;
				break;
		}
	}


	public void DeviceDisconnected(InputDevice device)
	{
		// A default InputDevice isn't valid, so online turns false until the next DeviceConnected.
		this.device = default(InputDevice);
	}


	public void DeviceConfigChanged(InputDevice device)
	{
	}


	public void QueryTrackingState()
	{
		// Saved before the reads overwrite positionValue, because the derived-velocity path needs
		// the previous adjusted position.
		lastPositionValue = positionValue;

		var observables = TrackingObservables.None;
		observables |= device.TryGetFeatureValue(CommonUsages.devicePosition, out positionValue)
			? TrackingObservables.Position
			: 0;
		observables |= device.TryGetFeatureValue(CommonUsages.deviceRotation, out rotationValue)
			? TrackingObservables.Rotation
			: 0;

		// Make sure that all transforms are applied in the local coordinate space.
		positionValue += rotationValue * trackingAdjustment.translation;
		// Applied after the translation step, which used the unadjusted device rotation to express
		// the offset in device-local axes.
		rotationValue *= trackingAdjustment.rotation;

		if (deriveVelocity)
		{
			// Velocity is updated only when the position moved. Otherwise it keeps its old value
			// and the Velocity bit stays clear. Example: a 0.01 m move over Frequency/100 ticks
			// gives 0.01 × 100 = 1 m/s.
			if (positionValue != lastPositionValue)
			{
				var now = Stopwatch.GetTimestamp();
				var dt = now - (long)lastSampleTimestamp;

				observables |= TrackingObservables.Velocity;
				velocityValue = (positionValue - lastPositionValue) * ((float)Stopwatch.Frequency / dt);

				lastSampleTimestamp = now;
			}
		}
		else
			observables |= device.TryGetFeatureValue(CommonUsages.deviceVelocity, out velocityValue) ? TrackingObservables.Velocity : 0;

		observables |= device.TryGetFeatureValue(CommonUsages.deviceAngularVelocity, out angularVelocityValue)
			? TrackingObservables.AngularVelocity
			: 0;

		validObservables = observables;
		validPoseValue = observables.HasFlag(TrackingObservables.Position) ||
			observables.HasFlag(TrackingObservables.Rotation);
	}


	public void SendInputEvents()
	{
		// Polls current VR device state for deltas from the last frame.
		// On any deltas send an event to the input channel.

		if (!device.isValid)
			return;

		// Head devices, and setups where DeviceConnected created no reader, produce no input
		// events.
		if (vrController == null)
			return;

		XRInputDevice.VRControllerState ctlrState;
		vrController.GetControllerState(out ctlrState);

		var trackableSource = deviceType;
		var eventChannel = inputEventChannel;

		// send primary axis events
		this.primaryAxisMonitor.Update(eventChannel, ctlrState.primaryAxis, trackableSource);
		// send trackpad press events
		this.trackpadPressMonitor.Update(eventChannel, ctlrState.primaryAxisButton, trackableSource);
		// send emulated trackpad press events
		if (this.emulateTrackpadPressOnBoundary)
		{
			this.emulatedTrackpadPressMonitor.Update(eventChannel, ctlrState.primaryAxis, trackableSource);
		}
		// send trigger axis events
		this.triggerAxisMonitor.Update(eventChannel, ctlrState.triggerAxis, trackableSource);
		// send grip axis events
		this.gripAxisMonitor.Update(eventChannel, ctlrState.gripAxis, trackableSource);
		// send menu button events
		this.menuPressMonitor.Update(eventChannel, ctlrState.menuButton, trackableSource);
	}


	/// <summary>
	/// Gives eye positions relative to the head by subtracting the device position. Unless
	/// eyeCoordsInHeadRotationFrame is set, the offsets are then rotated by the inverse head
	/// rotation into head-local axes. Returns false for a non-head type, an invalid device, or any
	/// failed read; identity is assigned to both outputs first.
	/// </summary>
	public bool TryGetHeadRelativeEyeTransforms(out TR leftTransform, out TR rightTransform)
	{
		leftTransform = TR.identity;
		rightTransform = TR.identity;

		if (device.isValid && type == DeviceType.Head)
		{
			var gotLeft = device.TryGetFeatureValue(CommonUsages.leftEyePosition, out leftTransform.translation);
			var gotRight = device.TryGetFeatureValue(CommonUsages.rightEyePosition, out rightTransform.translation);

			Vector3 devicePosition;
			if (device.TryGetFeatureValue(CommonUsages.devicePosition, out devicePosition) && gotLeft && gotRight)
			{
				leftTransform.translation -= devicePosition;
				rightTransform.translation -= devicePosition;

				if (eyeCoordsInHeadRotationFrame)
					return true;

				Quaternion deviceRotation;
				if (device.TryGetFeatureValue(CommonUsages.deviceRotation, out deviceRotation))
				{
					var invDeviceRotation = Quaternion.Inverse(deviceRotation);
					leftTransform.translation = invDeviceRotation * leftTransform.translation;
					rightTransform.translation = invDeviceRotation * rightTransform.translation;

					return true;
				}
			}
		}

		return false;
	}
}

}
