/*
 * A visibility tool view that adds nothing to ToolHeadVC; Attach and UpdateData just call the base
 * class.
 */
using UnityEngine;
using Port;

namespace Wild
{
    public class VisibilityToolVC : ToolHeadVC
    {
        private VisibilityToolSerializer data = new VisibilityToolSerializer();

        public override void Attach(DeviceVC device)
        {
            base.Attach(device);
        }

        public override void UpdateData(ISerializer newData)
        {
            base.UpdateData(newData);
        }
    }
}
