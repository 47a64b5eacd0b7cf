/*
 * View side of the desktop tool: only a non-clone person gets a teleport view sub-tool, which is
 * removed on detach, and each data update forwards the teleport part to it before the base update
 * runs.
 */
using UnityEngine;
using static Wild.VR;

namespace Wild
{
    public class DesktopToolVC : BaseToolVC
    {
        public TeleportToolVC teleporterTemplate;

        private TeleportToolVC teleporter;

        public override void Attach(DeviceVC device)
        {
            if (!device.person.isClone)
            {
                teleporter = CreateSubtool<TeleportToolVC>(teleporterTemplate);
            }

            base.Attach(device);
        }

        public override void Dettach(SpaceVC space)
        {
            RemoveAndDestroySubTool(teleporter);

            base.Dettach(space);
        }

        public override void UpdateData(Port.ISerializer newData)
        {
            DesktopToolSerializer desktopTool = newData as DesktopToolSerializer;

            if (teleporter != null)
            {
                if (!isMine)
                {
                    // For a tool that is not this client's own, the incoming teleport state is
                    // overwritten with OFF, so the view gets OFF whatever the sender's state was.
                    desktopTool.teleport.state = (int)TeleportToolState.OFF;
                }
                teleporter.UpdateData(desktopTool.teleport);
            }

            base.UpdateData(desktopTool);
        }
    }
}
