/*
 * Moves, scales and rotates the player's room from the grip button of one or both hand
 * controllers. A grip on one hand drags the room by that hand's frame-to-frame motion. When the
 * partner hand also grips, the two controllers exchange GRIP_START and GRIP_STOP partner messages.
 * The hand that was already gripping enters DOUBLE_GRIP and drives the scale and rotation from the
 * distance and direction between the hands. The other hand stops dragging while partnerIsDragging
 * is set. DragToolSerializer carries the scaling flag, the snapped scale and the midpoint between
 * the hands to DragToolVC for display.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Port;
using System.Linq;

namespace Wild
{
	public class DragToolController : ToolController
	{
		/// <summary>
		/// Names sent as partner messages; OnPartnerMessage parses incoming message strings back
		/// into these values.
		/// </summary>
		private enum Events
		{
			GRIP_START,
			GRIP_STOP
		}

		private enum ToolState
		{
			IDLE,
			GRIP,
			DOUBLE_GRIP
		}

		/// <summary>
		/// Scaling only begins after the hand distance has changed by more than this many units
		/// from where the double grip started.
		/// </summary>
		private static ConfigFloat configScaleThreshold = Config.RegisterFloat("Config.DragTool.ScaleThreshold", 0.03f, 0f, 1f, "Change in controller distance that needs to occur before starting to scale");

		// This is here to make it easier to scale exactly to 1:1.
		private static ConfigFloat configOneToOneNotchSize = Config.RegisterFloat("Config.DragTool.OneToOneNotchSize", 0.2f, 0f, 1f, "Size of the region around the 1:1 point in the contoller distance vs scale function that sticks to 1:1");

		private static ConfigBool configNewScaleFunction = Config.RegisterBool("Config.DragTool.NewScaleFunction", true, "Player scale that keeps the controller distance constant in world space");

		/// <summary>
		/// Shared state read by the view: whether scaling is active, the scale rounded for display,
		/// and the centre point between the hands in room space.
		/// </summary>
		public readonly DragToolSerializer data = new DragToolSerializer();
		private Vector3 startGrabPosition = Vector3.zero;
        private Quaternion startRoomRot = Quaternion.identity;
		private Quaternion startHandLookRot = Quaternion.identity;

		private ToolState currentState = ToolState.IDLE;

		private const float amplitude = 15;
		private Quaternion currentRot = Quaternion.identity;
		private const float minScale = 0.1f;
		private const float maxScale = 100;
		private bool rotating = false;
		private bool offlineWorkshop = false;

		/// <summary>
		/// Updated by PlayerTeleported and compared with the next teleport to detect a switch into
		/// workshop mode.
		/// </summary>
		private bool inWorkshopMode = true;
		private SpaceUpdate spaceUpdate;

		private Vector3 spacePos;
        /// <summary>
        /// Set by the partner's GRIP_START and cleared by its GRIP_STOP; while set, a hand in
        /// single GRIP leaves the room where it is.
        /// </summary>
        public bool partnerIsDragging = false;
		private float startGrabDistance;
		private float startScale;
		private float currentScale;
		private float snappedScale;

		public override ISerializer serializer
		{
			get { return data; }
		}
		
		public override ToolController OnInputEvent(InputArgs args)
		{
			// Outside any space and in the "WELCOME" space the grip button is not handled here.
			if (port.spaceid == null || port.spaceid == "WELCOME")
			{
			    return base.OnInputEvent(args);
			}
			
			switch (args.e.GetKey())
			{
				case InputKey.GRIP_AXIS :
					Axis1InputEvent ev = args.e as Axis1InputEvent;

					switch (ev.action)
					{
						case InputEvent.Action.Down:
							// A Down while already gripping is ignored, so a grip cannot restart
							// mid-drag.
							if (currentState == ToolState.IDLE)
							{
								StartDrag();
							}
							return this;

						case InputEvent.Action.HeldDown:
							if (currentState != ToolState.IDLE)
							{
								UpdateDrag();
							}
							return this;

						case InputEvent.Action.Up:
							// Only a single grip ends on release; a double grip ends when the
							// partner sends GRIP_STOP.
							if (currentState == ToolState.GRIP)
							{
								StopDrag();
							}
							break;
					}
					break;
			}
			return base.OnInputEvent(args);
		}

		public override void OnPartnerMessage(string message, object msgObj)
		{
			base.OnPartnerMessage(message, msgObj);

			try
			{
				// Messages that are not names of Events make Enum.Parse throw, and the empty catch
				// drops them.
				Events e = (Events)Enum.Parse(typeof(Events), message);

				switch (e)
				{
					case Events.GRIP_START:
						partnerIsDragging = true;
						// Only the hand that was already gripping switches to the two-handed mode;
						// the hand that just gripped stays in GRIP with partnerIsDragging set.
						if (currentState == ToolState.GRIP)
						{
							StartDoubleDrag();
						}
						break;

					case Events.GRIP_STOP:
						partnerIsDragging = false;
						if (currentState == ToolState.DOUBLE_GRIP)
						{
							StopDoubleDrag();
						}
						break;
				}
			}
			catch {}
		}

		private void StartDrag()
		{
			currentState = ToolState.GRIP;

			startGrabPosition = transform.position;

			// Notifies the partner hand so it can enter DOUBLE_GRIP if it is already gripping.
			SendPartnerMessage(Events.GRIP_START.ToString());

			// While gripping, a forced teleport message ends the drag, and teleport notices pass
			// through PlayerTeleported; StopDrag removes both handlers.
			port.msg.Add("ws_forcetel", StopDrag);
			port.msg.Add<bool, float>("ws_ptel_", PlayerTeleported);
		}

		private void StopDrag()
		{
			currentState = ToolState.IDLE;

			SendPartnerMessage(Events.GRIP_STOP.ToString());
			port.msg.Remove("ws_forcetel", StopDrag);
			port.msg.Remove<bool, float>("ws_ptel_", PlayerTeleported);
		}

		private void PlayerTeleported(bool inWorkshop, float scale)
		{
			// Only a change from non-workshop to workshop mode ends the drag; other teleports just
			// record the new mode.
			if (!inWorkshopMode && inWorkshop)
			{
				StopDrag();
			}
			inWorkshopMode = inWorkshop;
		}

		void StartDoubleDrag()
		{
			currentState = ToolState.DOUBLE_GRIP;
			// Records the room scale, hand distance, room rotation and hand direction at the
			// start, and every later scale and rotation is computed relative to them.
			startScale = currentScale = player.head.room.localScale;
			startGrabDistance = partnerDistance;
			startRoomRot = currentRot = player.head.room.transform.localRotation;
			startHandLookRot = handLookRot;
		}

		void StopDoubleDrag()
		{
			// Clears both mode flags so the next double grip can choose scaling or rotation
			// afresh.
			data.scaling = false;
			rotating = false;
			StopDrag();
		}

		/// <summary>
		/// Returns 1 outside the notch. Inside it, the result ramps linearly from 0 to 1 between
		/// notchDepth*notchHalfWidth and notchHalfWidth from notchPos. With depth 0.5 and half
		/// width 0.1 it gives 0 within 0.05 of notchPos, 0.5 at 0.075, and 1 at 0.1.
		/// </summary>
		static float TriangleNotch(float x, float notchPos, float notchHalfWidth, float notchDepth)
		{
			if (x < notchPos - notchHalfWidth || x > notchPos + notchHalfWidth)
			{
				return 1;
			}
			return Mathf.Max(Mathf.Abs((x - notchPos) / notchHalfWidth) - notchDepth, 0) / (1 - notchDepth);
		}

		void UpdateDrag()
		{
			if (currentState == ToolState.GRIP)
			{
				if (!partnerIsDragging)
				{
					// Moves the room by the hand's motion since the last frame, then re-bases the
					// grab point so each frame applies only the new movement.
					Vector3 move = startGrabPosition - transform.position;

					device.room.Move(move);
					startGrabPosition = transform.position;
				}
			}
			else if (currentState == ToolState.DOUBLE_GRIP)
			{
				var distance = partnerDistance;
				if (!rotating) // Once rotating starts, scaling only starts after the end of rotation.
				{
					// Resetting startGrabDistance here makes the scale start from startScale
					// instead of jumping by the distance already travelled past the threshold.
					if (!data.scaling && Mathf.Abs(distance - startGrabDistance) > configScaleThreshold.Value) // Need to travel a distance before scaling starts.
					{
						// Start at 1:1
						data.scaling = true;
						startGrabDistance = distance;
					}

					if (data.scaling)
					{
						var notchSize = configOneToOneNotchSize.Value * 0.5f;

						// 1-1 point.
						float notchPos;
						if (configNewScaleFunction.Value)
						{
							// The new function gives scale 1 when distance equals
							// startScale*startGrabDistance. For example, startScale 2 and start
							// distance 0.4 reach 1:1 at a distance of 0.8.
							notchPos = startScale * startGrabDistance;

							// Key step!
							// The new scale keeps the distance between the hands constant in world space.
							currentScale = startScale * startGrabDistance / distance;
						}
						else
						{
							// This is where the old linear function gives exactly 1. Solving
							// startScale*(1-(d-s)*15)=1 gives d-s=(startScale-1)/(startScale*15).
							notchPos = startGrabDistance + (startScale - 1) / (startScale * amplitude);

							// Original scaling function
							// Has an error at goldilocks region that would move the player towards the other hand by a constant amount as they scale that was noticeable.
							currentScale = startScale * (1 - (distance - startGrabDistance) * amplitude);
						}

						// Blends the computed scale toward 1 near notchPos. With the default notch
						// of 0.2, notchSize is 0.1, so within 0.05 of the 1:1 distance the scale
						// is exactly 1.
						currentScale = TriangleNotch(distance, notchPos, notchSize, 0.5f) * (currentScale - 1) + 1;

						currentScale = Mathf.Clamp(currentScale, minScale, maxScale);
					}
				}

				// Rotation is only considered while not scaling, so a double grip either scales or
				// rotates, never both.
				if (!data.scaling)
				{
					// The snapped angle of the previous frame's rotation, compared below with the
					// newly snapped one.
					var quantizedRotatedAngle = Quaternion.Euler(GridController.SnapRotation(currentRot.eulerAngles, 22.5f));
                	currentRot = startRoomRot * (startHandLookRot * Quaternion.Inverse(handLookRot)); // Multiplication in this order gets rotation about vector that goes between the two hands.
					var quantizedCurrentAngle = Quaternion.Euler(GridController.SnapRotation(currentRot.eulerAngles, 22.5f)); // Have to quantize because that's what SetScale does.
					if (!JalvofenExtensions.IsRotationEquivalent(quantizedRotatedAngle, quantizedCurrentAngle)) // Start rotating once it won't cause an immediate quantized rotation.
					{
						rotating = true;
					}
				}

				data.centerPosition = partnerCenterInRoom;

				if (data.scaling || rotating)
				{
					var rotationToSend = Quaternion.Euler(GridController.SnapRotation(currentRot.eulerAngles, 22.5f));
					device.room.SetScale(currentScale, partnerCenterInWorld, rotationToSend);
					if (currentScale < 1)
					{
						// Rounds for display: below 1 up to the next tenth (0.34 gives 0.4),
						// otherwise down to a whole number (3.7 gives 3).
						snappedScale = Mathf.Ceil(currentScale * 10) / 10;
					}
					else
					{
						snappedScale = Mathf.Floor(currentScale);
					}
					data.scale = snappedScale;
				}
			}
		}

		/// <summary>
		/// Direction from this hand to the partner hand in the room's local axes, with world up as
		/// the up vector; its change drives rotation in StartDoubleDrag and UpdateDrag.
		/// </summary>
		Quaternion handLookRot
		{
			get
			{
				Vector3 handPosInRoom = device.room.transform.InverseTransformVector(device.Partner.transform.position); // Range over hands, but not grab point.
            	Vector3 grabPosInRoom = device.room.transform.InverseTransformVector(transform.position); // Only one grab point so we're not using the correct angle to be orbiting the other one.
		    	return Quaternion.LookRotation(handPosInRoom - grabPosInRoom, Vector3.up); // Local rotation of hands relative to room coordinate system.
			}
		}

		/// <summary>
		/// Measured between local positions; gives 0 when there is no partner.
		/// </summary>
		float partnerDistance
		{
			get
			{
				DeviceController partner = device.Partner;
				if (partner != null)
				{
					return Vector3.Distance(device.transform.localPosition, partner.transform.localPosition);
				}

				return 0;
			}
		}

		/// <summary>
		/// Midpoint of both hands in local coordinates, or this hand's position alone without a
		/// partner; DragToolVC maps it back through the room transform.
		/// </summary>
		Vector3 partnerCenterInRoom
		{
			get
			{
				var partner = device.Partner;
				if (partner != null)
				{
					return (device.transform.localPosition + partner.transform.localPosition) * 0.5f;
				}

				return device.transform.localPosition;
			}
		}

		/// <summary>
		/// World-space pivot passed to SetScale, so the room scales and rotates around the point
		/// between the hands.
		/// </summary>
		Vector3 partnerCenterInWorld
		{
			get
			{
				var partner = device.Partner;
				if (partner != null)
				{
					return (device.transform.position + partner.transform.position) * 0.5f;
				}

				return device.transform.position;
			}
		}

		void UpdateNetworkSpace()
		{
			// The content update is skipped in offline workshop mode.
			if (offlineWorkshop)
			{
				return;
			}
			port.UpdateContent(spaceUpdate);
		}
	}
}
