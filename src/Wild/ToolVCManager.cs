/*
 * Creates and replaces view-side tools from network data. When an update's type key differs from
 * the device's current tool, that tool is detached and a fresh instance of the matching template
 * is attached in its place. Every update is then passed on to the tool.
 */
using System.Collections.Generic;
using UnityEngine;
using Port;

namespace Wild
{
	public class ToolVCManager : VCComponent
	{
		public override void Init(PersonVC person)
		{
			foreach (ToolVC toolVC in this.toolTemplates)
			{
				// Templates are indexed before base.Init runs, and a duplicate type keeps the last
				// template.
				this.toolTemplateLu[toolVC.type] = toolVC;
			}
			base.Init(person);
		}
		public void UpdateTool(DeviceVC deviceVC, ISerializer newData)
		{

			// If the object we're updating is set to inactive, cancel out
			if (!deviceVC.isActiveAndEnabled) return;

			if (newData == null)
			{
				Debug.LogWarning("Update Tool Data is null");
				return;
			}
			ToolVC toolVC = deviceVC.tool;
			if (toolVC == null || toolVC.toolTypeKey != newData.Type())
			{
				if (toolVC != null)
				{
					deviceVC.DetachTool();
				}
				toolVC = this.CreateTool(newData.Type());
				deviceVC.AttachTool(toolVC);
				// A newly created tool takes the space's current edit permission.
				toolVC.canEdit = this.space.canEdit;
			}
			toolVC.UpdateData(newData);
		}
		public ToolVC CreateTool(string type)
		{
			// Unknown keys become IDLE through FromKey.
			Tool.Type type2 = Tool.FromKey(type);
			if (!this.toolTemplateLu.ContainsKey(type2))
			{
				Debug.LogError("No template for type: " + type2);
			}
			ToolVC toolVC = global::UnityEngine.Object.Instantiate<ToolVC>(this.toolTemplateLu[type2]);
			toolVC.Init(this.space);
			return toolVC;
		}
		public ToolHeadVC GetToolHeadTemplate(Tool.Type type)
		{
			if (!this.toolTemplateLu.ContainsKey(type))
			{
				Debug.LogError("No template for type: " + type);
			}
			return (ToolHeadVC)this.toolTemplateLu[type];
		}
		public Dictionary<Tool.Type, ToolVC> toolTemplateLu = new Dictionary<Tool.Type, ToolVC>();
		public ToolVC[] toolTemplates;
	}
}
