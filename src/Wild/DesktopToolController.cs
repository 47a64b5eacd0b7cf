/*
 * Desktop tool controller: on Attach it instantiates the teleport sub-tool from its template under
 * this object, keeping local placement. Before the base attach runs, it points the serializer's
 * teleport entry at that sub-tool's data, so the tool's serialized state carries the teleporter's
 * state.
 */
using System;
using UnityEngine;
using static Wild.VR;
using Port;

namespace Wild 
{
    public class DesktopToolController : BaseToolController
    {
        public DesktopTeleportController teleporterTemplate;

        private DesktopTeleportController teleporter;

        private readonly DesktopToolSerializer data = new DesktopToolSerializer();

        public override Port.ISerializer serializer { get { return data; } }

        public override void Attach(DeviceController device, CursorController rootCursor)
        {
            // Handle attaching the transform in Instantiate and instantiating within the parent's frame of reference
            teleporter = AddSubTool(UnityEngine.Object.Instantiate(teleporterTemplate, transform, false));

            data.teleport = teleporter.data;

            base.Attach(device, rootCursor);
        }
    }
}
