/*
 * Camera tool head on the view side; attach and data updates pass unchanged to the ToolHeadVC
 * base.
 */
using UnityEngine;
using Port;

namespace Wild
{
    public class CameraToolVC : ToolHeadVC
    {
        CameraToolSerializer data = new CameraToolSerializer();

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
