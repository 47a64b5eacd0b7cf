/*
 * A tool head that, while attached, tells the partner side to display the current space's
 * visibility controller. It sends the controller again on each space switch and sends null on
 * Detach. On Attach it also turns highlighting off and makes the grab ignore space objects.
 */
using System.Collections.Generic;
using Port;
using UnityEngine;
//using Wild.Publish;

namespace Wild
{
    sealed class VisibilityToolController : ToolHeadController
    {
        public override ISerializer serializer => data;
        public VisibilityToolSerializer data = new VisibilityToolSerializer();

        public string spaceId;

        public override void Attach(DeviceController device, CursorController cursor)
        {
            base.Attach(device, cursor);

            data.highlight = false;
            rootTool.grab.IgnoreSpaceObjects();

            // Make sure players that join the space already have this active.
            spaceId = device.room.spaceId;

            SendPartnerMessage("ws_VisToolDisplay", device.room.space.visibilityController);

            // Subscribed here and removed in Detach, so space switches only resend the controller
            // while the tool is attached.
            port.msg.Add<string>("ws_SpSwitch", OnSpaceSwitch);
        }

        private void OnSpaceSwitch(string spaceId)
        {
            SendPartnerMessage("ws_VisToolDisplay", device.room.space.visibilityController);
        }

        public override void Detach()
        {
            port.msg.Remove<string>("ws_SpSwitch", OnSpaceSwitch);

            SendPartnerMessage("ws_VisToolDisplay", null);

            base.Detach();
        }
    }
}
