/*
 * Lets a hand controller pick up and hold grabbable abilities with the trigger and track which
 * ones it is focused on through collision events. Focus and grab ids are stored in
 * GrabToolSerializer for GrabToolVC to highlight. Trigger Down grabs every focused, grabbable
 * ability; HeldDown and Up forward hold and release calls to everything held. Grab calls made
 * while the held list is being iterated are queued in newGrabbables. They are applied once the
 * outermost iteration ends, so the list is never modified during a foreach. Partner messages
 * switch an ignore list for "SpaceObject" tags and share focus rumble.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using Wild;
using Port;
using Jalvofen;
using static Wild.VR;

namespace Wild
{
	public class GrabToolController : ToolController
    {
		const float RUMBLE_STRENGTH = 400f;

		public readonly GrabToolSerializer data = new GrabToolSerializer();
		private readonly List<IGrabbable> _currentGrabbable = new List<IGrabbable>();
		private readonly List<(IGrabbable grabbable, CursorController curs)> newGrabbables = new List<(IGrabbable, CursorController)>();
		/// <summary>
		/// Nesting depth of loops over currentGrabbable; Grab checks it to decide between adding
		/// now and queueing.
		/// </summary>
		private int iteratingCurrentGrabbables = 0;

		/// <summary>
		/// Tags that CanGrab rejects; swapped between empty and {"SpaceObject"} by partner
		/// messages.
		/// </summary>
		private string[] ignoreTags = new string[0];
		public static ConfigBool configRaycastGrab = Config.RegisterBool("Config.GrabTool.RaycastGrab", true, "Enable raycast for grab selection");
		/// <summary>
		/// Default -45 degrees tilts the ray forward and down; see RaycastGrabLocalDir.
		/// </summary>
		private static ConfigFloat configRaycastGrabAngle = Config.RegisterFloat("Config.GrabTool.RaycastGrabAngle", -45, float.NegativeInfinity, float.PositiveInfinity, "Angle in ZY plane of raycast direction");
		private static ConfigFloat configRaycastGrabStart = Config.RegisterFloat("Config.GrabTool.RaycastGrabStart", -0.025f, float.NegativeInfinity, float.PositiveInfinity, "Start of ray relative to the cursor origin");

		public static ConfigFloat configRaycastGrabEnd = Config.RegisterFloat("Config.GrabTool.RaycastGrabEnd", 0.05f, float.NegativeInfinity, float.PositiveInfinity, "End of ray relative to the cursor origin");
		/// <summary>
		/// A value of 0 is also what Detach writes to stop raycasting.
		/// </summary>
		private static ConfigInt configRaycastFrequency = Config.RegisterInt("Config.GrabTool.RaycastFrequency", 4, 0, int.MaxValue, "Frame based frequency at which to perform raycasts for grabbing");

		public override ISerializer serializer
		{
			get { return data; }
		}

		public bool hasFocus
		{
			get { return data.focusIds.Count > 0; }
		}

		public List<IGrabbable> currentGrabbable
		{
			get { return _currentGrabbable; }
		}

		public override bool canEdit
		{
			get
			{
				return base.canEdit;
			}

			set
			{
				base.canEdit = value;
			}
		}

		public override void Attach(DeviceController hand, CursorController cursor)
		{
			base.Attach(hand, cursor);
			// The layer-jump message name includes the device type number, so each hand only hears
			// its own layer jumps; Detach removes it under the same name.
			port.msg.Add<string>("ws_Lj_" + (int)hand.deviceType, OnLayerJumped);
			port.msg.Add<IAbility>("ws_abl_dstr", OnAbilityDestroyed);

			UpdateCursorRaycastParams();
        }

		void UpdateCursorRaycastParams()
		{
			// Raycast settings are only applied when the config allows it and both cursor and
			// device exist, and only for Hand1 and Hand2.
			if (configRaycastGrab.Value && rootCursor && device)
			{
				switch (device.deviceType)
				{
					case VR.DeviceType.Hand1:
					case VR.DeviceType.Hand2:

						rootCursor.raycastFrequency = configRaycastFrequency.Value;
						rootCursor.raycastDir = RaycastGrabLocalDir();
						rootCursor.raycastRange = new Vector2(configRaycastGrabStart.Value, configRaycastGrabEnd.Value);
                        break;
				}
			}
        }

        public override void Detach()
        {
			rootCursor.raycastFrequency = 0;

            port.msg.Remove<IAbility>("ws_abl_dstr", OnAbilityDestroyed);
			port.msg.Remove<string>("ws_Lj_" + (int)device.deviceType, OnLayerJumped);
			base.Detach();
        }
        private void BeginIteratingCurrrentGrabbables()
		{
			++iteratingCurrentGrabbables;
		}
		private void EndIteratingCurrentGrabbables()
		{
			if (iteratingCurrentGrabbables > 0)
			{
				// Only the outermost End applies the queued grabs. The counter is already 0 then,
				// so each Grab call adds directly instead of queueing again.
				if (--iteratingCurrentGrabbables == 0)
				{
					foreach (var (grabbable, curs) in newGrabbables)
					{
                        Grab(grabbable, curs);
                    }
					newGrabbables.Clear();
                }
			}
            else
			{
				Debug.LogWarning("Unbalanced Begin/EndIteratingCurrentGrabbables");
            }
		}

        public bool Grab(IGrabbable grab)
        {
            return Grab(grab, device.tool.rootCursor);
        }

        public void Hold()
        {
			try
			{
				BeginIteratingCurrrentGrabbables();
				foreach (var grabbable in currentGrabbable)
				{
					grabbable.OnGrabHold(device.tool.rootCursor);
				}
			}
			finally
            {
				EndIteratingCurrentGrabbables();
            }
        }

        public bool Release(IGrabbable grab)
        {
            // An item that is not currently held returns false without calling OnGrabUp.
            if (currentGrabbable.Remove(grab))
			{
				grab.OnGrabUp(device.tool.rootCursor);
				var grabId = grab.abilityId;
				if (!String.IsNullOrEmpty(grabId))
				{
                    data.grabbingIds.Remove(grabId);
				}
				return true;
            }

			return false;
        }

        bool Grab(IGrabbable grabbable, CursorController curs)
		{
			// Rejects null, disabled, non-interactable, locked or already-held grabbables, which
			// also keeps duplicates out of currentGrabbable.
			if (grabbable != null && grabbable.enabled && grabbable.IsInteractable(curs) && !grabbable.isLocked && !currentGrabbable.Contains(grabbable))
			{
				// Returns true for a queued grab even though Setup and OnGrabDown only run when
				// the queue is flushed.
				if (iteratingCurrentGrabbables > 0)
				{
                    newGrabbables.Add((grabbable, curs));
                    return true;
                }

				currentGrabbable.Add(grabbable);
				// Grabbables without an id are still held but are not reported to the view.
				if (grabbable.abilityId != null) data.grabbingIds.Add(grabbable.abilityId);
				grabbable.Setup(curs, player.axis);
				grabbable.OnGrabDown(curs);
				return true;
			}
			return false;
		}

		public override ToolController OnInputEvent(InputArgs args)
		{
			CursorController cursor = args.cursor;

			if (args.e.GetKey() == InputKey.TRIGGER_AXIS)
			{
				var e = (Axis1InputEvent)args.e;
                // The raw trigger value is stored on the cursor before the button handling below.
                cursor.triggerValue = e.value;
            }

			if (args.e.GetKey() == InputKey.TRIGGER_AXIS || args.e.GetKey() == InputKey.TRIGGER)
			{
				switch (args.e.action)
				{
					case InputEvent.Action.Down:
						bool valid = false;

						DisablePointerRay();
						foreach (IAbility potentialGrab in cursor.focus)
						{
							var grab = GetGrabbable(potentialGrab as IGrabbable);
							// Every focused ability is tried, and the event is kept by this tool
							// if at least one grab succeeded.
							valid |= Grab(grab, cursor);
						}

						if (valid)
						{
							return this;
						}
						break;

					case InputEvent.Action.HeldDown:
						try
						{
							BeginIteratingCurrrentGrabbables();
							foreach (IGrabbable grabbable in currentGrabbable)
							{
								grabbable.OnGrabHold(cursor);
							}
						}
						finally
                        {
							EndIteratingCurrentGrabbables();
                        }
						break;

					case InputEvent.Action.Up:
						try
						{
							EnablePointerRay();
							BeginIteratingCurrrentGrabbables();
							foreach (IGrabbable grabbable in currentGrabbable)
							{
								grabbable.OnGrabUp(cursor);
							}
						}
						finally
						{
							EndIteratingCurrentGrabbables();
							// The list is cleared after the finally block flushes the queue, so
							// everything held ends up released.
							currentGrabbable.Clear();
							data.grabbingIds.Clear();
						}
						break;
				}
			}
			else if (args.e.GetKey() == InputKey.COLLISION)
			{
				CollisionInputEvent ev = (CollisionInputEvent)args.e;
				var grab = GetGrabbable(ev.ability);

				if (grab != null)
				{
					switch (ev.action)
					{
						case InputEvent.Action.Down:
							// Focus is added once per id, with rumble and a partner notice only on
							// that first add.
							if (grab.abilityId != null && !grab.isLocked && grab.IsInteractable(cursor) && !data.focusIds.Contains(grab.abilityId))
							{
								if (grab.rumbleOnFocus) device.Rumble(RUMBLE_STRENGTH);
								data.focusIds.Add(grab.abilityId);
								SendPartnerMessage("ws_GrabAddFocus", grab.abilityId);
							}

							grab.OnCursorEnter(cursor);
							break;

						case InputEvent.Action.HeldDown:
							// While the collision continues, focus is removed when the grabbable
							// stops being interactable and added back once it becomes interactable
							// again.
							if (data.focusIds.Contains(grab.abilityId))
							{
								if (grab.abilityId != null && !grab.isLocked && !grab.IsInteractable(cursor))
								{
									data.focusIds.Remove(grab.abilityId);
									if (grab.rumbleOnFocus) device.Rumble(200f);
									grab.OnCursorExit(cursor);
								}
								else
								{
									grab.OnCursorHold(cursor);
								}
							}
							else if (grab.abilityId != null && !grab.isLocked && grab.IsInteractable(cursor))
							{
								data.focusIds.Add(grab.abilityId);
								grab.OnCursorEnter(cursor);
							}
							break;

						case InputEvent.Action.Up:
							if (grab.abilityId != null)
							{
								data.focusIds.Remove(grab.abilityId);
								if (!grab.isLocked && grab.IsInteractable(cursor) && grab.rumbleOnFocus) device.Rumble(200f);
							}
							grab.OnCursorExit(cursor);
							break;
					}
				}
			}
			return base.OnInputEvent(args);
		}

		void OnLayerJumped(string layerKey)
		{
			try
			{
				BeginIteratingCurrrentGrabbables();
				foreach (IGrabbable grabbable in currentGrabbable)
				{
					grabbable.OnLayerJump(layerKey);
				}
			}
			finally
            {
				EndIteratingCurrentGrabbables();
            }
		}

		void OnAbilityDestroyed(IAbility ability)
		{
			// Drops a destroyed ability from the held list and from both id lists, so the view no
			// longer shows it as focused or grabbed.
			IGrabbable grabbable = ability as IGrabbable;
			if (grabbable != null)
			{
				_currentGrabbable.Remove(grabbable);
				var abilityId = grabbable.abilityId;
				if (!String.IsNullOrEmpty(abilityId))
				{
                    data.focusIds.Remove(abilityId);
                    data.grabbingIds.Remove(abilityId);
                } 				
			}
			else
			{
				Buttonable buttonable = ability as Buttonable;
				if (buttonable != null)
				{
					_currentGrabbable.Remove(buttonable);
					var abilityId = buttonable.abilityId;
					if (!String.IsNullOrEmpty(abilityId))
					{
						data.focusIds.Remove(abilityId);
						data.grabbingIds.Remove(abilityId);
					}
				}
			}
		}

		IGrabbable GetGrabbable(IAbility f)
		{
			IGrabbable g = f as IGrabbable;
			// Anything that is not an IGrabbable, or cannot be grabbed, or arrives while this
			// component is inactive becomes null.
			if (!isActiveAndEnabled || !CanGrab(g)) g = null;
			return g;
		}

		bool CanGrab(IGrabbable grab)
		{
			if (grab == null) return false;

            for (int i = 0; i < ignoreTags.Length; i++)
			{
				if (grab.tag == ignoreTags[i])
				{
                    return false;
				}
			}

            // Space objects need an editable space, or else must allow viewer editing.
            if (grab.tag == "SpaceObject")
			{
				if (port.space.editable)
				{
                    return true;
				}
				return grab.isViewerEditable;
			}

			return true;
		}

		#region PARTNER

		public override void OnPartnerMessage(string message, object msgObj=null)
		{
			base.OnPartnerMessage(message, msgObj);

			switch (message)
			{
				case "ws_GrabIgnore":
					IgnoreSpaceObjects();
					break;

				case "ws_GrabHandle":
					ClearIgnoreList();
					break;

				case "ws_GrabAddFocus":
					// Rumbles only if this hand is also focused on the id the partner just
					// focused.
					if (msgObj != null && data.focusIds.Contains(msgObj.ToString())) device.Rumble(RUMBLE_STRENGTH);
					break;

				default:
					break;
			}
		}

		public void IgnoreSpaceObjects()
		{
			ignoreTags = new string[] { "SpaceObject" };
			// Focus is cleared so ids gathered under the old ignore list are dropped.
			data.focusIds.Clear();
		}

		public void ClearIgnoreList()
		{
			ignoreTags = new string[0];
			data.focusIds.Clear(); 
		}

		#endregion

		/// <summary>
		/// Builds a unit direction in the local ZY plane. The default -45 degrees gives (0, -0.707,
		/// 0.707), halfway between forward and down.
		/// </summary>
		public static Vector3 RaycastGrabLocalDir()
		{
			float angleRad = configRaycastGrabAngle.Value * Mathf.Deg2Rad;
			return new Vector3(0, Mathf.Sin(angleRad), Mathf.Cos(angleRad));
        }
    }
}
