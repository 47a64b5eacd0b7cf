/*
 * Idle tool controller that keeps the tool's help video matched to the player's current room and,
 * on detach, sends a partner message.
 */
using UnityEngine;
using Wild;

namespace Wild
{
	[RequireComponent(typeof(TeleportToolController))]
	internal sealed class IdleToolController : ToolHeadController
	{
		private readonly IdleToolSerializer data = new IdleToolSerializer();
		
		private static Wild.Location.LocalizedString howtoPortalTip = new Wild.Location.LocalizedString("HowToPortalTip");

		public override Port.ISerializer serializer
		{
			get { return data; }
		}

		public override void Attach(DeviceController device, CursorController cursor)
		{
			base.Attach(device, cursor);
			device.player.OnRoomSwitch += Player_OnRoomSwitch;
			// Called once with the primary room so the help video is set at attach without waiting
			// for a room switch.
			Player_OnRoomSwitch(null, device.player.primaryRoom);
		}

		private void Player_OnRoomSwitch(RoomController oldRoom, RoomController newRoom)
		{
			if (newRoom)
			{
				Tool.Mode curMode = newRoom.space.toolMode;
				if (curMode == Tool.Mode.HomeSpace)
				{
					// Only home-space rooms get the help video; other rooms clear it.
					toolBody.SetHelpVideoURL("https://downloads.example/product/help/PORTAL", howtoPortalTip);
				}
				else
				{
					toolBody.SetHelpVideoURL(null, null);
				}
			}
		}
		
		public override void Detach()
		{
			device.player.OnRoomSwitch -= Player_OnRoomSwitch;
			SendPartnerMessage("ws_Attach_ToolSettings", null);
			base.Detach();
		}

	}
}
