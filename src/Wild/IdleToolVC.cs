/*
 * Tool head view that adds nothing to the base attach and data update.
 */
using UnityEngine;
using Wild;

namespace Wild
{
	internal class IdleToolVC : ToolHeadVC
	{
		public override void Attach(DeviceVC device)
		{
			base.Attach(device);
		}

		public override void UpdateData(Port.ISerializer newData)
		{
			base.UpdateData(newData);
		}
	}
}
