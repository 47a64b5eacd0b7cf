/*
 * Chooses which tool templates the local player's head and hands carry. Init indexes the
 * serialized templates by type. SelectToolHead then puts the BODY tool on the hand that matches
 * the handedness setting, the HAND tool on the other hand, and the requested head on the body
 * hand. currentBodyDevice records which hand holds the body, so the base tools are swapped only
 * when that changes. RefreshHandedness repeats the swap after a handedness change and carries the
 * current tool head over to the new hand.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Wild
{
	public class ToolControllerManager : ControllerComponent
	{
		private DeviceController hand1
		{
			get
			{
				return this.player.hands.hand1;
			}
		}
		private DeviceController hand2
		{
			get
			{
				return this.player.hands.hand2;
			}
		}
		private DeviceController head
		{
			get
			{
				return this.player.head;
			}
		}
		public override void Init(PlayerController pc)
		{
			base.Init(pc);
			foreach (ToolController toolController in this.toolTemplates)
			{
				// Templates are keyed by their own type, and if two share a type, the later one in
				// the array wins.
				this.toolTemplateLu[toolController.type] = toolController;
			}
		}
		private DeviceController GetDevice(VR.DeviceType deviceType)
		{
			switch (deviceType)
			{
				case VR.DeviceType.Head:
					return this.head;
				case VR.DeviceType.Hand1:
					return this.hand1;
				case VR.DeviceType.Hand2:
					return this.hand2;
				default:
					throw new System.NotImplementedException("Unhandled case: " + deviceType);
			}
		}
		/// <summary>
		/// Any input other than Hand1, Head included, maps to Hand1.
		/// </summary>
		private VR.DeviceType GetOtherHand(VR.DeviceType deviceType)
		{
			if (deviceType == VR.DeviceType.Hand1)
			{
				return VR.DeviceType.Hand2;
			}
			return VR.DeviceType.Hand1;
		}
		public void SelectTool(Tool.Type baseToolType, VR.DeviceType deviceType)
		{
			DeviceController device = this.GetDevice(deviceType);
			// Throws if no template has that type, and the cast requires the template to be a
			// BaseToolController.
			device.AttachTool((BaseToolController)this.toolTemplateLu[baseToolType]);
		}
		public void SelectToolHead(Tool.Type toolType, VR.DeviceType deviceType)
		{
			switch (deviceType)
			{
				case VR.DeviceType.Head:
					this.head.AttachToolHead(this.GetToolHeadTemplate(toolType));
					break;
				case VR.DeviceType.Hand1:
				case VR.DeviceType.Hand2:
					// For hands, the device passed in is ignored. Right-handed puts the body on
					// Hand2 and left-handed puts it on Hand1. For example, a right-handed player
					// with currentBodyDevice Hand1 gets BODY on Hand2 and HAND on Hand1, then the
					// head on Hand2. Any other handedness gives None, and GetDevice throws for
					// None.
					switch (base.player.CurrentHandedness)
					{
						case GeneralSettings.Handedness.Right:
							deviceType = VR.DeviceType.Hand2;
							break;
						case GeneralSettings.Handedness.Left:
							deviceType = VR.DeviceType.Hand1;
							break;
						default:
							deviceType = VR.DeviceType.None;
							break;
					}
					if (this.currentBodyDevice != deviceType)
					{
						this.currentBodyDevice = deviceType;
						this.SelectTool(Tool.Type.BODY, deviceType);
						this.SelectTool(Tool.Type.HAND, this.GetOtherHand(deviceType));
					}
					this.GetDevice(deviceType).AttachToolHead(this.GetToolHeadTemplate(toolType));
					break;
				default:
					throw new System.NotImplementedException("Unhandled DeviceType: " + deviceType);
			}
			// Sent after every selection that reaches this point, for head and hand selections
			// alike.
			this.port.msg.Send<Tool.Type>("ws_ToolSelected", toolType);
		}
		private ToolHeadController GetToolHeadTemplate(Tool.Type type)
		{
			return (ToolHeadController)this.GetToolTemplate(type);
		}
		private ToolController GetToolTemplate(Tool.Type type)
		{
			ToolController result;
			if (!this.toolTemplateLu.TryGetValue(type, out result))
			{
				Debug.LogError("No template for type: " + type);
				return null;
			}
			return result;
		}
		public void RefreshHandedness()
		{
			if (this.currentBodyDevice == VR.DeviceType.None)
			{
				return;
			}
			ToolBodyController toolBodyController = this.GetDevice(this.currentBodyDevice).tool as ToolBodyController;
			if (toolBodyController == null)
			{
				return;
			}
			// The head type is read before SelectTool replaces the body tool, so it survives the
			// swap. NONE means no head is re-attached.
			Tool.Type attachedToolType = toolBodyController.attachedToolType;
			VR.DeviceType deviceType;
			switch (base.player.CurrentHandedness)
			{
				case GeneralSettings.Handedness.Right:
					deviceType = VR.DeviceType.Hand2;
					break;
				case GeneralSettings.Handedness.Left:
					deviceType = VR.DeviceType.Hand1;
					break;
				default:
					return;
			}
			if (this.currentBodyDevice != deviceType)
			{
				this.currentBodyDevice = deviceType;
				this.SelectTool(Tool.Type.BODY, deviceType);
				this.SelectTool(Tool.Type.HAND, this.GetOtherHand(deviceType));
				if (attachedToolType != Tool.Type.NONE)
				{
					this.GetDevice(deviceType).AttachToolHead(this.GetToolHeadTemplate(attachedToolType));
				}
			}
		}
		[SerializeField]
		private ToolController[] toolTemplates;
		private Dictionary<Tool.Type, ToolController> toolTemplateLu = new Dictionary<Tool.Type, ToolController>();
		private VR.DeviceType currentBodyDevice;
	}
}
