/*
 * Runs the group tool's input. Trigger presses and cursor collisions build a selection of
 * groupable items, and a trackpad context action groups or ungroups that selection. Each selection
 * change locks or unlocks the item's content id through port, mirrors the ids into the serializer
 * and recomputes which command is offered. The serializer's commandMode packs the adding/removing
 * mode into its low two bits and the group/ungroup command into the next two, which the view
 * reads. Grouping and ungrouping call the static Group helpers and register the results as a
 * GroupAction.
 */
using System;
using System.Collections.Generic;
using Port;
using UnityEngine;
using Wild;
using Wild.Location;
using Wild.Utils;
using Wild.VRUI;

namespace Wild
{
	internal sealed class GroupToolController : ToolHeadController
	{
		public enum Commands
		{
			None,
			Group,
			Ungroup
		}
		public enum Modes
		{
			Neutral,
			Adding,
			Removing
		}
		
		private const int kUIOverlay_GroupContext = 0;
		private const int kUIOverlay_UngroupContext = 1;
		
		// matches workspace vcs
		public const int AddingMode = 1;
		public const int RemovingMode = 2;
		public const int GroupCmd = 0x4;
		public const int UngroupCmd = 0x8;

		private static ToolUI2VC.IconInfoPacked kUIIcon_GroupContext = new ToolUI2VC.IconInfoPacked(3, 0);
		private static ToolUI2VC.IconInfoPacked kUIIcon_UngroupContext = new ToolUI2VC.IconInfoPacked(3, 1);

		private static LocalizedString howtoGroupTip = new LocalizedString("HowToGroupTip");

		private readonly GroupToolSerializer data = new GroupToolSerializer();
		private readonly List<IGroupable> selected = new List<IGroupable>();

		private IGroupable _lastCollision;
		private bool _isSelecting;
		private VRToolController.SimpleTrackpadButtonDownAction groupTrackpadAction;
		private VRToolController.SimpleTrackpadButtonDownAction ungroupTrackpadAction;

		public override Port.ISerializer serializer
		{
			get { return data; }
		}

		public float cursorSize
		{
			get { return data.cursorSize; }
			set { data.cursorSize = value; }
		}

		public override void Attach(DeviceController device, CursorController cursor)
		{
			base.Attach(device, cursor);

			// Assigning zero clears every mode and command bit left over from a previous attach.
			data.commandMode = kUIOverlay_GroupContext;
			_lastCollision = null;

			// Prevent grabbing space objects so we don't accidentally reposition workspace items while grouping
			rootTool.grab.IgnoreSpaceObjects();

			toolBody.SetHelpVideoURL("https://downloads.example/product/help/GROUP", howtoGroupTip);

			// Both trackpad actions are built once here; UpdateCommand swaps one of them into
			// toolBody.ContextAction.
			groupTrackpadAction = new VRToolController.SimpleTrackpadButtonDownAction(OnGroupTrackpadAction, kUIIcon_GroupContext);
			ungroupTrackpadAction = new VRToolController.SimpleTrackpadButtonDownAction(OnUngroupTrackpadAction, kUIIcon_UngroupContext);
		}
		// Lets the controller know what we've collided with this frame
		public override ToolController OnInputEvent(InputArgs args)
		{
			long key = args.e.GetKey();
			if (key == InputKey.TRIGGER_AXIS)
			{
				if (args.e.action == InputEvent.Action.Down)
				{
					// Disable pointer ray so we can keep multi-selecting
					DisablePointerRay();
					// Check if we have a collision
					if (_lastCollision == null || !_lastCollision.IsInteractable(args.cursor) || _lastCollision.isLocked)
					{
						// Start multi-selection
						ClearSelection();
						// Pressing on nothing, or on an item that is not interactable or is
						// locked, starts a fresh selection in Adding mode, so items touched while
						// the trigger is held get added.
						SetMode(Modes.Adding);
					}
					else
					{
						// Pressing on an item keeps the mode that UpdateMode set while hovering,
						// so the press adds an unselected item and, in Removing mode, removes a
						// selected one.
						HoverOver(args.cursor, _lastCollision);
					}
				}
				else if (args.e.action == InputEvent.Action.Up)
				{
					EnablePointerRay();
					SetMode(Modes.Neutral);
				}

				// HeldDown keeps this true so collisions during a drag keep acting on the
				// selection; Up makes it false.
				_isSelecting = args.e.action == InputEvent.Action.Down ||
				               args.e.action == InputEvent.Action.HeldDown;
			}
			else if (key == InputKey.COLLISION)
			{
				IGroupable groupable = (args.e as CollisionInputEvent).ability as IGroupable;
				if (groupable != null)
				{
					// While the trigger is free, collisions only preview: Up returns to Neutral,
					// and any other action sets Adding or Removing by whether the item is already
					// selected.
					if (!_isSelecting)
					{
						if (args.e.action == InputEvent.Action.Up)
						{
							SetMode(Modes.Neutral);
						}
						else
						{
							UpdateMode(groupable);
						}
					}

					_lastCollision = groupable;

					// During a drag, each item touched is added or removed according to the mode
					// fixed when the trigger was pressed.
					if (_isSelecting && (args.e.action == InputEvent.Action.Down || args.e.action == InputEvent.Action.HeldDown))
					{
						HoverOver(args.cursor, groupable);
					}
					else if (_lastCollision != null && _lastCollision == groupable && args.e.action == InputEvent.Action.Up)
					{
						// Forget the item once the cursor leaves it, so the next press does not
						// act on it.
						_lastCollision = null;
					}
				}
			}

			return base.OnInputEvent(args);
		}

		private void HoverOver(CursorController cursor, IGroupable gr)
		{
			// Removing mode, a non-interactable item or a locked item each lead to removal;
			// removing an unselected item does nothing.
			if (GetMode() != Modes.Removing && gr.IsInteractable(cursor) && !gr.isLocked)
			{
				AddToSelection(gr);
			}
			else
			{
				RemoveFromSelection(gr);
			}
		}
		private void OnGroupTrackpadAction()
		{
			// Recheck the command before acting, since the selection may no longer match the
			// action that was offered.
			if (UpdateCommand() != Commands.Group)
				return;

			GroupSelected();
			ClearSelection();
		}
		private void OnUngroupTrackpadAction()
		{
			if (UpdateCommand() != Commands.Ungroup)
				return;

			UngroupSelected();
			ClearSelection();
		}
		private void UpdateMode(IGroupable gr)
		{
			SetMode(Modes.Neutral);
			if (gr == null)
				return;

			if (!selected.Contains(gr))
			{
				SetMode(Modes.Adding);
				return;
			}

			SetMode(Modes.Removing);
		}
		/// <summary>
		/// More than one item offers Group; exactly one Group3d offers Ungroup; anything else
		/// clears the context action.
		/// </summary>
		private Commands UpdateCommand()
		{
			SetCommand(Commands.None);

			if (selected.Count > 1)
			{
				SetCommand(Commands.Group);
				toolBody.ContextAction = groupTrackpadAction;
				return Commands.Group;
			}

			if (CanUngroup())
			{
				SetCommand(Commands.Ungroup);
				toolBody.ContextAction = ungroupTrackpadAction;
				return Commands.Ungroup;
			}

			toolBody.ContextAction = null;
			return Commands.None;
		}

		private bool IsGroup(IGroupable g)
		{
			if (g == null || g.content == null || string.IsNullOrEmpty(g.content.id))
			{
				return false;
			}

			return g.content.IdType() == "m";
		}
		private bool CanUngroup()
		{
			return selected.Count == 1 && selected[0].content is Group3d;
		}

		private void GroupSelected()
		{
			var space = player.room.space.GetComponent<WorkspaceVC>();

			// Group all the content
			var groupResults = Group.GroupContent(space, selected);

			// Register the action
			RegisterAction(new GroupAction(groupResults.groupId, groupResults.oldContent, groupResults.newContent, false));
		}
		private void UngroupSelected()
		{
			// The selected item's transform is the group transform used to move the children into
			// the group's parent space.
			var gtr = selected[0].transform;

			// Ungroup all the content
			var ungroupResults = Group.UngroupContent(selected[0].content as Group3d, gtr);

			// Register the action
			RegisterAction(new GroupAction(ungroupResults.groupId, ungroupResults.oldContent, ungroupResults.newContent, true));
		}

		// This doesn't need to be added so the grouping can be propagated to the scripting layer, but is for ordered caching purposes
		private void AddToSelection(IGroupable gr)
		{
			// Check if it already was selected
			if (selected.Contains(gr))
				return;

			// Save it
			selected.Add(gr);
			var content = gr.groupableContent;
			data.selected.Add(content.id);
			// Each selected id stays locked until it is removed or the selection is cleared.
			port.Lock(content.id);

			UpdateCommand();
		}
		private void RemoveFromSelection(IGroupable gr)
		{
			if (!selected.Contains(gr))
				return;

			selected.Remove(gr);
			var content = gr.groupableContent;
			data.selected.Remove(content.id);

			port.Unlock(content.id);
			UpdateCommand();
		}
		private void ClearSelection()
		{
			foreach (var s in selected)
			{
				var content = s.groupableContent;
				port.Unlock(content.id);
			}

			selected.Clear();
			data.selected.Clear();
			UpdateCommand();
		}

		/// <summary>
		/// Clears both mode bits and sets at most one, leaving the command bits alone; e.g. 0x5
		/// (Adding plus Group) set to Removing becomes 0x6.
		/// </summary>
		private void SetMode(Modes mode)
		{
			// Remove Setting
			data.commandMode &= ~(AddingMode | RemovingMode);

			if (mode == Modes.Adding)
				data.commandMode |= AddingMode;
			else if (mode == Modes.Removing)
				data.commandMode |= RemovingMode;
		}
		private Modes GetMode()
		{
			if ((data.commandMode & AddingMode) != 0)
				return Modes.Adding;
			else if ((data.commandMode & RemovingMode) != 0)
				return Modes.Removing;

			return Modes.Neutral;
		}
		private void SetCommand(Commands command)
		{
			// Remove Setting
			data.commandMode &= ~(GroupCmd | UngroupCmd);

			if (command == Commands.Group)
				data.commandMode |= GroupCmd;
			else if (command == Commands.Ungroup)
				data.commandMode |= UngroupCmd;
		}
	}
}
